/*
 * Shared helpers that build the on-disk layout under HOME, find controls by type and text, pump
 * the message loop while waiting, answer modal dialogs and check for overlapping controls. All
 * paths come from the process's special folders, so every test works on the same files. The
 * assembly attribute turns off parallel runs so tests never rebuild that layout under each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalWPDoctor.Tests
{
    // Drives the forms as a person would, on a LocalWP layout made in the test process's throwaway HOME.
    static class Ui
    {
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string LocalPrograms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        public static readonly string Services = Path.Combine(AppData, "Local", "lightning-services");
        public static readonly string MysqlJs = Path.Combine(Services, "mysql-8.0.16", "bin", "MysqlService.js");
        public static readonly string MariadbJs = Path.Combine(Services, "mariadb-10.4", "lib", "MariadbService.js");
        public static readonly string Pid = Path.Combine(AppData, "Local", "run", "site1", "mysqld.pid");

        public static void MakeLayout(bool withServices = true)
        {
            // Guards the recursive deletes below, which run only when HOME lies under the temp
            // directory.
            Assert.True(Home.StartsWith(Path.GetTempPath()), "run the tests with a throwaway HOME, as the README says");
            foreach (string dir in new[] { Path.Combine(AppData, "Local"), Path.Combine(Home, "Local Sites"), LocalPrograms })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Without services no files are written, but the old directories are still wiped.
            if (!withServices) return;
            // The tests rely on these defaults: one low timeout (5), one healthy (30), one pid
            // file, and two sites, where only beta has flush_log_at_trx_commit.
            Write(MysqlJs, "const maxTries = 5;\n");
            Write(MariadbJs, "const maxTries = 30;\n");
            Write(Pid, "4242");
            Write(SiteConfig("alpha"), "[mysqld]\ninnodb_log_file_size = 96M\n");
            Write(SiteConfig("beta"), "[mysqld]\ninnodb_log_file_size = 96M\ninnodb_flush_log_at_trx_commit = 2\n");
        }

        public static string SiteConfig(string site) => Path.Combine(Home, "Local Sites", site, "conf", "mysql", "my.cnf.hbs");

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // A shell script that records its first argument in the file beside it named "<path>.args"
        public static void Script(string path)
        {
            // $0 is the script's own path, so the argument lands beside it. chmod is needed before
            // Process.Start can run the script.
            Write(path, "#!/bin/sh\necho \"$1\" > \"$0.args\"\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control root, string text = "") where T : Control =>
            All(root).OfType<T>().Single(c => c.Text.Contains(text));

        public static string Log(Form form) => Find<RichTextBox>(form).Text;

        public static void PumpUntil(Func<bool> done)
        {
            // The 20-second deadline is checked between 10 ms sleeps, so a stuck job fails the
            // test instead of hanging it.
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Answers the MessageBox that `show` opens, if any, and returns its caption.
        public static string Answer(DialogResult answer, Action show)
        {
            string caption = null;
            // A Forms timer ticks on the UI thread and keeps ticking inside a modal box's own
            // message loop, which lets it close the box that show is blocked on.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        caption = box.Text;
                        // Setting DialogResult on a modal form closes it. caption keeps the last
                        // box seen and stays null if none opened.
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                show();
            }
            return caption;
        }

        // Fails when a sibling of the control, or of any panel holding it, lies over it.
        public static void AssertUncovered(Control control)
        {
            // At each level up, the control is compared with its siblings, so an overlap inside
            // any enclosing panel also fails.
            for (Control c = control; c.Parent != null; c = c.Parent)
                foreach (Control other in c.Parent.Controls)
                    Assert.False(other != c && other.Bounds.IntersectsWith(c.Bounds), $"{other.GetType().Name} '{other.Text}' covers {c.GetType().Name}");
        }
    }
}

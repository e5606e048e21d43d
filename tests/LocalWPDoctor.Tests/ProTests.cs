/*
 * Exercises the pro form, whose buttons start background jobs. Each job ends by logging either
 * [DONE] or an operation-failed line, so Run counts those lines before clicking and pumps the
 * message loop until the count grows. Results are read from the four metric cards, the log box,
 * the status label and the files Ui.MakeLayout created. Message boxes are answered through
 * Ui.Answer, and labels, which lack PerformClick, are clicked through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LocalWPFixer;
using Xunit;

namespace LocalWPDoctor.Tests
{
    public class ProTests
    {
        static readonly string[] Originals = { Ui.MysqlJs, Ui.MariadbJs, Ui.SiteConfig("alpha") };

        static MainForm Start()
        {
            var form = new MainForm();
            form.Show();
            // The startup scan is itself a background job, so the form is ready only once the
            // first end line appears.
            Ui.PumpUntil(() => Done(form) == 1);
            return form;
        }

        // Each background job ends in one of these two lines
        static int Done(Form form) => Regex.Matches(Ui.Log(form), @"\[DONE\]|\[!\] Operation failed").Count;

        // Clicks the button and waits for the background job that it starts
        static void Run(Form form, string button)
        {
            int before = Done(form);
            Ui.Find<Button>(form, button).PerformClick();
            Ui.PumpUntil(() => Done(form) > before);
        }

        static string Card(Form form, string title)
        {
            // A card's first child is its title, the second its value and the third its detail
            // line. Single throws unless exactly one card has the title.
            MetricCard card = Ui.All(form).OfType<MetricCard>().Single(c => c.Controls[0].Text == title);
            return card.Controls[1].Text + " | " + card.Controls[2].Text;
        }

        static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

        [Fact]
        public void StartAndDeepScanFillTheFourCards()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                Assert.Equal("1 Need Fix | Timeout too low (5)", Card(form, "DB SERVICES"));
                Assert.Equal("1 Stale | Needs cleaning", Card(form, "STALE PID LOCKS"));
                // Only beta's config has the flush_log_at_trx_commit line, so one of the two sites
                // counts as boosted.
                Assert.Equal("2 Detected | 1/2 HDD Boosted", Card(form, "LOCAL SITES"));
                Assert.Equal("10004 FREE | Ready for startup", Card(form, "PORT 10004"));
                Ui.AssertUncovered(Ui.Find<RichTextBox>(form));
                Ui.AssertUncovered(Ui.Find<Button>(form, "Restore Backups"));

                // Editing the files after startup proves Deep Scan rereads the disk, and 20
                // passes, matching the "20+" detail.
                Ui.Write(Ui.MysqlJs, "const maxTries = 20;\n");
                File.Delete(Ui.Pid);
                Run(form, "Deep Scan");
                Assert.Equal("2 Ready | All timeouts OK (20+)", Card(form, "DB SERVICES"));
                Assert.Equal("0 Locks | Clean (No stale locks)", Card(form, "STALE PID LOCKS"));
            }
        }

        [Fact]
        public void AutoRepairPatchesBacksUpCleansAndBoostsTheSites()
        {
            Ui.MakeLayout();
            string[] before = Originals.Select(File.ReadAllText).ToArray();
            using (MainForm form = Start())
            {
                Ui.Find<NumericUpDown>(form).Value = 42;
                Run(form, "Auto-Repair");
                Assert.Equal("const maxTries = 42;\n", File.ReadAllText(Ui.MysqlJs));
                Assert.Equal("const maxTries = 42;\n", File.ReadAllText(Ui.MariadbJs));
                // Each .bak must hold the file's content from before the repair, including the
                // alpha site config that the boost then rewrote.
                Assert.Equal(before, Originals.Select(f => File.ReadAllText(f + ".bak")));
                Assert.False(File.Exists(Ui.Pid));
                // alpha keeps its existing line and gains the two missing ones after it.
                Assert.Equal("[mysqld]\ninnodb_log_file_size = 96M\ninnodb_flush_log_at_trx_commit = 2\ninnodb_fast_shutdown = 1\n", File.ReadAllText(Ui.SiteConfig("alpha")));
                // beta, already counted as boosted, gets no backup.
                Assert.False(File.Exists(Ui.SiteConfig("beta") + ".bak"));
                Assert.Equal("2 Patched | All services optimized", Card(form, "DB SERVICES"));
                Assert.Equal("2 Detected | 2/2 HDD Boosted", Card(form, "LOCAL SITES"));

                // A new pid file gives the next run something to clean, so its survival below
                // shows the job stopped at the failure.
                Ui.Write(Ui.Pid, "4242");
                // Holding the file open with FileShare.None makes the job's write to it fail while
                // Run waits. The lock is released when the using block ends.
                using (File.Open(Ui.MysqlJs, FileMode.Open, FileAccess.Read, FileShare.None))
                    Run(form, "Auto-Repair");
                Assert.True(File.Exists(Ui.Pid));
                Assert.Contains("[!] Operation failed: ", Ui.Log(form));
                Assert.DoesNotContain("Healthy", Ui.Find<Label>(form, "Status:").Text);
            }
        }

        [Fact]
        public void AutoRepairWithBothBoxesUncheckedWritesNoBackupAndLeavesTheSites()
        {
            Ui.MakeLayout();
            string site = File.ReadAllText(Ui.SiteConfig("alpha"));
            using (MainForm form = Start())
            {
                // Unchecking every box turns off both backups and the site boost. The spinner
                // stays at its default, which the file shows to be 25.
                foreach (CheckBox box in Ui.All(form).OfType<CheckBox>()) box.Checked = false;
                Run(form, "Auto-Repair");
                Assert.Equal("const maxTries = 25;\n", File.ReadAllText(Ui.MysqlJs));
                Assert.Empty(Directory.GetFiles(Ui.Home, "*.bak", SearchOption.AllDirectories));
                Assert.Equal(site, File.ReadAllText(Ui.SiteConfig("alpha")));
            }
        }

        [Fact]
        public void CleanPidsRemovesTheLocks()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                Run(form, "Clean PIDs");
                Assert.False(File.Exists(Ui.Pid));
                Assert.Equal("0 Locks | Cleaned 1 stale locks", Card(form, "STALE PID LOCKS"));
            }
        }

        [Fact]
        public void TestPortTellsFreeFromActive()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                Run(form, "Test Port");
                Assert.Equal("10004 FREE | Ready for startup", Card(form, "PORT 10004"));
                // A listener on loopback 10004 makes the port look taken, and finally stops it so
                // later tests find it free.
                var mysql = new TcpListener(IPAddress.Loopback, 10004);
                mysql.Start();
                try
                {
                    Run(form, "Test Port");
                    Assert.Equal("10004 ACTIVE | MySQL is running", Card(form, "PORT 10004"));
                }
                finally { mysql.Stop(); }
            }
        }

        [Fact]
        public void RestoreBackupsAnsweredYesBringsBackTheOriginalsAndNoChangesNothing()
        {
            Ui.MakeLayout();
            string wpConfig = Path.Combine(Ui.Home, "Local Sites", "alpha", "app", "public", "wp-config.php");
            Ui.Write(wpConfig, "live");
            Ui.Write(wpConfig + ".bak", "the user's own backup");
            string[] before = Originals.Select(File.ReadAllText).ToArray();
            using (MainForm form = Start())
            {
                Run(form, "Auto-Repair");
                string[] repaired = Originals.Select(File.ReadAllText).ToArray();

                // No starts no job, so the click is made directly, and one DoEvents lets any
                // queued work run before the files are checked.
                Assert.Equal("Confirm Restore - Sam Rivera", Ui.Answer(DialogResult.No, Ui.Find<Button>(form, "Restore Backups").PerformClick));
                Application.DoEvents();
                Assert.Equal(repaired, Originals.Select(File.ReadAllText));
                // After No the backups must still exist, because the later Yes needs them.
                Assert.True(File.Exists(Ui.MysqlJs + ".bak"));

                // The timer inside Answer closes the confirm box while Run pumps and waits for the
                // restore job.
                Ui.Answer(DialogResult.Yes, () => Run(form, "Restore Backups"));
                Assert.Equal(before, Originals.Select(File.ReadAllText));
                // Restore deletes the backups it used but leaves any other .bak, such as the one
                // beside wp-config.php, and leaves the live file unchanged.
                Assert.Equal(new[] { wpConfig + ".bak" }, Directory.GetFiles(Ui.Home, "*.bak", SearchOption.AllDirectories));
                Assert.Equal("live", File.ReadAllText(wpConfig));
            }
        }

        [Fact]
        public void LaunchLocalStartsTheAppOrSaysItIsMissing()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                // No executable exists yet, so the click only shows a message box, whose caption
                // is checked.
                Assert.Equal("LocalWP Doctor", Ui.Answer(DialogResult.OK, Ui.Find<Button>(form, "Launch LocalWP").PerformClick));

                string local = Path.Combine(Ui.LocalPrograms, "Local", "Local.exe");
                // Script writes an executable at the path the form launches. Its .args file
                // appears once it has run.
                Ui.Script(local);
                Ui.Find<Button>(form, "Launch LocalWP").PerformClick();
                Ui.PumpUntil(() => File.Exists(local + ".args"));
                Assert.Contains("[LAUNCH] Started LocalWP application successfully.", Ui.Log(form));
            }
        }

        [Fact]
        public void BadgeShowsTheAboutBox()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
                Assert.Equal("About Sam Rivera", Ui.Answer(DialogResult.OK, () => Click(Ui.Find<Label>(form, "Developed by Sam Rivera"))));
        }

        [Fact]
        public void OpenSourceCodeStartsNotepadWithTheSourceBesideTheExe()
        {
            Ui.MakeLayout();
            string notepad = Path.Combine(Ui.LocalPrograms, "bin", "notepad.exe");
            Ui.Script(notepad);
            string path = Environment.GetEnvironmentVariable("PATH");
            // ':' is the Unix PATH separator. Putting the script's directory first makes a launch
            // by name find it, and finally restores PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(notepad) + ":" + path);
            try
            {
                using (MainForm form = Start())
                {
                    Click(Ui.Find<LinkLabel>(form, "Open Source Code"));
                    Ui.PumpUntil(() => File.Exists(notepad + ".args"));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The script recorded the one argument it was given, which must be the source file
            // beside the test binaries.
            string source = File.ReadAllText(notepad + ".args").Trim();
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalWPFixer.cs"), source);
            Assert.Contains("namespace LocalWPFixer", File.ReadAllText(source));
        }

        [Fact]
        public void LogCopyFillsTheClipboardAndClearEmptiesIt()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                Ui.Find<Button>(form, "Copy").PerformClick();
                // Copy puts the whole log text on the clipboard, and Clear then empties the box.
                Assert.Equal(Ui.Log(form), Clipboard.GetText());
                Assert.Contains("LocalWP Doctor Pro v2.0", Clipboard.GetText());
                Ui.Find<Button>(form, "Clear").PerformClick();
                Assert.Equal("", Ui.Log(form));
            }
        }
    }
}

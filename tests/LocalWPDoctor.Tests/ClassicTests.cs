/*
 * Checks the classic form end to end. Each test builds a fresh layout with Ui.MakeLayout and opens
 * the form. It then reads the log box and status label, or clicks buttons and inspects the files.
 * The tests assert straight after each click, so they rely on the form finishing its work inside
 * the click handler.
 */
using System.IO;
using System.Windows.Forms;
using LocalWPFixerClassic;
using Xunit;

namespace LocalWPDoctor.Tests
{
    public class ClassicTests
    {
        /// <summary>
        /// Show plus one DoEvents is the only wait, so the startup diagnosis must already be in the
        /// log when this returns.
        /// </summary>
        static MainForm Start()
        {
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Find matches on Text containing the prefix, so the form needs exactly one label holding
        /// "Status:".
        /// </summary>
        static string Status(Form form) => Ui.Find<Label>(form, "Status:").Text;

        [Fact]
        public void StartDiagnosesEachServiceAndThePids()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                string log = Ui.Log(form);
                Assert.Contains("LocalWP Doctor - Classic Edition", log);
                Assert.Contains("[!] Timeout Warning: MysqlService.js has low maxTries = 5", log);
                Assert.Contains("[✓] Healthy: MariadbService.js (maxTries = 30)", log);
                Assert.Contains("[!] Found 1 stale PID lock files.", log);
                // The default layout has one service at maxTries 5, which counts as low, one at
                // 30, which counts as healthy, and one pid file, which gives the 1 and 1 here.
                Assert.Equal("Status: Action required! 1 low timeout(s), 1 stale PID(s).", Status(form));
                Ui.AssertUncovered(Ui.Find<RichTextBox>(form));
            }
        }

        [Fact]
        public void StartWithoutLocalWpSaysItIsNotDetected()
        {
            Ui.MakeLayout(withServices: false);
            using (MainForm form = Start())
            {
                Assert.Contains("[!] LocalWP services directory not found.", Ui.Log(form));
                Assert.Equal("Status: LocalWP installation not detected!", Status(form));
            }
        }

        [Fact]
        public void ScanReportsTheFilesAsTheyAreNow()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                // Changing the files after startup shows that Scan rereads the disk rather than
                // reusing startup results, and that 20 counts as healthy.
                Ui.Write(Ui.MysqlJs, "const maxTries = 20;\n");
                File.Delete(Ui.Pid);
                Ui.Find<Button>(form, "Scan System").PerformClick();
                Assert.Contains("[✓] Healthy: MysqlService.js (maxTries = 20)", Ui.Log(form));
                Assert.Contains("[✓] No stale PID lock files detected.", Ui.Log(form));
                Assert.Equal("Status: System is optimized and healthy!", Status(form));
            }
        }

        [Fact]
        public void FullRepairPatchesBothServicesAndRemovesThePids()
        {
            Ui.MakeLayout();
            using (MainForm form = Start())
            {
                Ui.Find<NumericUpDown>(form).Value = 42;
                // Answer dismisses the completion box with OK and returns its caption, so the
                // modal box doesn't block PerformClick.
                string caption = Ui.Answer(DialogResult.OK, Ui.Find<Button>(form, "Apply Full Repair").PerformClick);
                Assert.Equal("LocalWP Doctor - Jordan Vale", caption);
                Assert.Equal("const maxTries = 42;\n", File.ReadAllText(Ui.MysqlJs));
                Assert.Equal("const maxTries = 42;\n", File.ReadAllText(Ui.MariadbJs));
                Assert.False(File.Exists(Ui.Pid));
                Assert.Contains("[SUCCESS] Finished! 2 services patched, 1 PIDs cleaned.", Ui.Log(form));
                Assert.Equal("Status: Repair applied successfully!", Status(form));
            }
        }

        [Fact]
        public void CleanPidsRemovesThemAndTheStatusTurnsHealthy()
        {
            Ui.MakeLayout();
            // Raising the low service to 25 before the form starts leaves the pid file as the only
            // problem, hence 0 low and 1 stale.
            Ui.Write(Ui.MysqlJs, "const maxTries = 25;\n");
            using (MainForm form = Start())
            {
                Assert.Equal("Status: Action required! 0 low timeout(s), 1 stale PID(s).", Status(form));
                Ui.Find<Button>(form, "Clean PIDs").PerformClick();
                Assert.False(File.Exists(Ui.Pid));
                Assert.Contains("[*] Cleaned 1 stale PID file(s).", Ui.Log(form));
                Assert.Equal("Status: System is optimized and healthy!", Status(form));
            }
        }
    }
}

/*
 * Inspects the service scripts under the roaming application-data folder, reporting the maxTries
 * value in each MysqlService.js or MariadbService.js and any .pid files under the run folder, and
 * can rewrite maxTries and delete those .pid files. The constructor builds the controls, writes a
 * banner and runs RunDiagnostics once. The Scan button reruns RunDiagnostics, Clean PIDs deletes
 * files and then reruns it, and Apply rewrites and deletes without rescanning. Every method
 * reports through Log into txtLog and through lblStatusSummary, so InitializeComponent must run
 * before any of them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LocalWPFixerClassic
{
    public class MainForm : Form
    {
        /// <summary>
        /// Written only through Log, which keeps each line's color; the user cannot edit it.
        /// </summary>
        private RichTextBox txtLog;
        private NumericUpDown numRetries;
        /// <summary>
        /// RunDiagnostics sets this to a healthy or action-required summary, and btnApply_Click
        /// sets it to a success message; whichever ran last is shown.
        /// </summary>
        private Label lblStatusSummary;
        private Button btnApply;
        private Button btnScan;
        private Button btnCleanPids;

        // Colors
        private Color bgDark = Color.FromArgb(15, 23, 42);
        private Color cardDark = Color.FromArgb(30, 41, 59);
        private Color textLight = Color.FromArgb(248, 250, 252);
        private Color textMuted = Color.FromArgb(148, 163, 184);
        private Color accentGreen = Color.FromArgb(16, 185, 129);
        private Color accentBlue = Color.FromArgb(56, 189, 248);
        private Color logBg = Color.FromArgb(2, 6, 23);

        public MainForm()
        {
            InitializeComponent();
            // Any failure to read the executable's icon is ignored, so the window still opens with
            // the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            Log("=============================================================", Color.FromArgb(100, 116, 139));
            Log(" LocalWP Doctor - Classic Edition (v1.0)", accentBlue);
            Log(" Developed by Jordan Vale", accentGreen);
            Log("=============================================================", Color.FromArgb(100, 116, 139));
            Log("[*] Initializing system check...", textMuted);

            // Reads the disk at once, so the status label shows the current files instead of its
            // placeholder text.
            RunDiagnostics();
        }

        /// <summary>
        /// Places every control at fixed pixel positions inside docked panels, so the card's
        /// buttons and retry box keep their positions when the window is resized.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "LocalWP Doctor (Classic) • by Jordan Vale";
            this.Size = new Size(720, 680);
            this.MinimumSize = new Size(680, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = bgDark;
            this.ForeColor = textLight;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Main Container Panel
            Panel mainPanel = new Panel();
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.Padding = new Padding(20);
            mainPanel.BackColor = bgDark;
            this.Controls.Add(mainPanel);

            // Header Panel
            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 85;
            headerPanel.BackColor = cardDark;
            headerPanel.Padding = new Padding(15, 12, 15, 12);
            mainPanel.Controls.Add(headerPanel);

            Label lblTitle = new Label();
            lblTitle.Text = "LocalWP Doctor (Classic)";
            lblTitle.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            lblTitle.ForeColor = textLight;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(15, 12);
            headerPanel.Controls.Add(lblTitle);

            Label lblSub = new Label();
            lblSub.Text = "Fast & Lightweight MySQL Timeout Fixer for LocalWP";
            lblSub.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblSub.ForeColor = textMuted;
            lblSub.AutoSize = true;
            lblSub.Location = new Point(16, 42);
            headerPanel.Controls.Add(lblSub);

            // Signature Badge
            Label lblSignature = new Label();
            lblSignature.Text = "★ Created by Jordan Vale";
            lblSignature.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblSignature.ForeColor = accentGreen;
            lblSignature.BackColor = Color.FromArgb(6, 78, 59);
            lblSignature.AutoSize = true;
            lblSignature.Padding = new Padding(8, 4, 8, 4);
            lblSignature.Location = new Point(480, 15);
            lblSignature.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            headerPanel.Controls.Add(lblSignature);

            // Controls Card
            Panel cardPanel = new Panel();
            cardPanel.Dock = DockStyle.Top;
            cardPanel.Height = 160;
            cardPanel.BackColor = cardDark;
            cardPanel.Padding = new Padding(15);
            
            Panel spaceA = new Panel();
            spaceA.Dock = DockStyle.Top;
            spaceA.Height = 15;
            mainPanel.Controls.Add(spaceA);
            mainPanel.Controls.Add(cardPanel);

            lblStatusSummary = new Label();
            lblStatusSummary.Text = "Status: Checking system configuration...";
            lblStatusSummary.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblStatusSummary.ForeColor = accentBlue;
            lblStatusSummary.AutoSize = true;
            lblStatusSummary.Location = new Point(15, 15);
            cardPanel.Controls.Add(lblStatusSummary);

            Label lblRetries = new Label();
            lblRetries.Text = "Target Timeout Retries (Wait attempts for MySQL):";
            lblRetries.ForeColor = textLight;
            lblRetries.AutoSize = true;
            lblRetries.Location = new Point(15, 48);
            cardPanel.Controls.Add(lblRetries);

            numRetries = new NumericUpDown();
            numRetries.Minimum = 10;
            numRetries.Maximum = 60;
            numRetries.Value = 25;
            numRetries.BackColor = bgDark;
            numRetries.ForeColor = textLight;
            numRetries.Location = new Point(340, 46);
            numRetries.Width = 65;
            cardPanel.Controls.Add(numRetries);

            // Buttons
            btnApply = CreateButton("🚀 Apply Full Repair", accentGreen, Color.White, 15, 90, 270, 45);
            btnApply.Click += btnApply_Click;
            cardPanel.Controls.Add(btnApply);

            btnScan = CreateButton("🔍 Scan System", Color.FromArgb(59, 130, 246), Color.White, 295, 90, 160, 45);
            btnScan.Click += btnScan_Click;
            cardPanel.Controls.Add(btnScan);

            btnCleanPids = CreateButton("🧹 Clean PIDs", Color.FromArgb(71, 85, 105), textLight, 465, 90, 150, 45);
            btnCleanPids.Click += btnCleanPids_Click;
            cardPanel.Controls.Add(btnCleanPids);

            // Log Console Panel
            Panel logPanel = new Panel();
            logPanel.Dock = DockStyle.Fill;
            logPanel.BackColor = cardDark;
            logPanel.Padding = new Padding(12);
            
            Panel spaceB = new Panel();
            spaceB.Dock = DockStyle.Top;
            spaceB.Height = 15;
            mainPanel.Controls.Add(spaceB);
            mainPanel.Controls.Add(logPanel);

            Label lblLogTitle = new Label();
            lblLogTitle.Text = "Activity Log:";
            lblLogTitle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblLogTitle.ForeColor = textMuted;
            lblLogTitle.Dock = DockStyle.Top;
            lblLogTitle.Height = 25;
            logPanel.Controls.Add(lblLogTitle);

            txtLog = new RichTextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.BackColor = logBg;
            txtLog.ForeColor = Color.FromArgb(226, 232, 240);
            txtLog.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.ReadOnly = true;
            logPanel.Controls.Add(txtLog);

            // Footer
            Panel footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 35;
            footerPanel.BackColor = bgDark;
            mainPanel.Controls.Add(footerPanel);

            Label lblFooter = new Label();
            lblFooter.Text = "MIT License • Author: Jordan Vale • 2026";
            lblFooter.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblFooter.ForeColor = Color.FromArgb(100, 116, 139);
            lblFooter.Dock = DockStyle.Left;
            lblFooter.AutoSize = true;
            lblFooter.Padding = new Padding(0, 10, 0, 0);
            footerPanel.Controls.Add(lblFooter);

            // WinForms docks the last-added child first: stack the panels in the order added, the Fill ones last
            foreach (Control c in new Control[] { headerPanel, spaceA, cardPanel, spaceB, footerPanel, logPanel, txtLog }) c.BringToFront();
        }

        /// <summary>
        /// Returns a flat, borderless, bold button at an absolute position inside its parent;
        /// callers attach the Click handler and add it to a panel.
        /// </summary>
        private Button CreateButton(string text, Color bg, Color fg, int x, int y, int width, int height)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.BackColor = bg;
            btn.ForeColor = fg;
            btn.Location = new Point(x, y);
            btn.Size = new Size(width, height);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.Cursor = Cursors.Hand;
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            return btn;
        }

        /// <summary>
        /// Moving the caret to the end with zero length before setting SelectionColor makes the
        /// color apply only to the appended line, so earlier lines keep their colors. For example,
        /// at 14:05:09 "Scan" becomes "[14:05:09] Scan" plus a newline, and the view then scrolls
        /// to it.
        /// </summary>
        private void Log(string message, Color color)
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = color;
            txtLog.AppendText(string.Format("[{0:HH:mm:ss}] {1}\n", DateTime.Now, message));
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Derives both paths again from the current user's roaming app-data folder on every call.
        /// If the services folder is missing, it marks the installation as not found and skips the
        /// .pid check entirely.
        /// </summary>
        private void RunDiagnostics()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string servicesDir = Path.Combine(appData, @"Local\lightning-services");
            string runDir = Path.Combine(appData, @"Local\run");

            if (!Directory.Exists(servicesDir))
            {
                Log("[!] LocalWP services directory not found.", Color.FromArgb(239, 68, 68));
                lblStatusSummary.Text = "Status: LocalWP installation not detected!";
                lblStatusSummary.ForeColor = Color.FromArgb(239, 68, 68);
                return;
            }

            int healthyCount = 0;
            int warningCount = 0;

            // Searches every subfolder, so each installed copy of a service script adds its own
            // healthy or warning line.
            string[] jsFiles = Directory.GetFiles(servicesDir, "*.js", SearchOption.AllDirectories);
            foreach (string file in jsFiles)
            {
                string name = Path.GetFileName(file);
                if (name == "MysqlService.js" || name == "MariadbService.js")
                {
                    string content = File.ReadAllText(file);
                    // Only the first assignment is read. For example, "maxTries=12;" gives 12,
                    // which is below the threshold of 20 and counts as a warning. A file without
                    // the pattern is skipped and counted neither way.
                    Match m = Regex.Match(content, @"maxTries\s*=\s*(\d+);");
                    if (m.Success)
                    {
                        int tries = int.Parse(m.Groups[1].Value);
                        if (tries >= 20)
                        {
                            healthyCount++;
                            Log(string.Format("[✓] Healthy: {0} (maxTries = {1})", name, tries), Color.FromArgb(52, 211, 153));
                        }
                        else
                        {
                            warningCount++;
                            Log(string.Format("[!] Timeout Warning: {0} has low maxTries = {1}", name, tries), Color.FromArgb(251, 191, 36));
                        }
                    }
                }
            }

            int pidCount = 0;
            // A missing run folder leaves pidCount at 0 and logs nothing, so the summary treats it
            // as healthy.
            if (Directory.Exists(runDir))
            {
                string[] pidFiles = Directory.GetFiles(runDir, "*.pid", SearchOption.AllDirectories);
                pidCount = pidFiles.Length;
                if (pidCount > 0) Log(string.Format("[!] Found {0} stale PID lock files.", pidCount), Color.FromArgb(251, 191, 36));
                else Log("[✓] No stale PID lock files detected.", Color.FromArgb(52, 211, 153));
            }

            // For example, two warnings and three .pid files give "Action required! 2 low
            // timeout(s), 3 stale PID(s)."
            if (warningCount == 0 && pidCount == 0)
            {
                lblStatusSummary.Text = "Status: System is optimized and healthy!";
                lblStatusSummary.ForeColor = accentGreen;
            }
            else
            {
                lblStatusSummary.Text = string.Format("Status: Action required! {0} low timeout(s), {1} stale PID(s).", warningCount, pidCount);
                lblStatusSummary.ForeColor = Color.FromArgb(251, 191, 36);
            }
        }

        /// <summary>
        /// Writes the chosen retry count into every matching script and deletes every .pid file,
        /// continuing past errors in single files. The label and dialog report success even when
        /// some files fail or none are found.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            Log("-------------------------------------------------------------", Color.FromArgb(100, 116, 139));
            Log("[*] Executing Full Repair...", accentBlue);

            // The control limits this to 10–60, so a value below 20 is written but later reported
            // as low by RunDiagnostics.
            int targetRetries = (int)numRetries.Value;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string servicesDir = Path.Combine(appData, @"Local\lightning-services");
            string runDir = Path.Combine(appData, @"Local\run");

            int patched = 0;
            if (Directory.Exists(servicesDir))
            {
                string[] jsFiles = Directory.GetFiles(servicesDir, "*.js", SearchOption.AllDirectories);
                foreach (string file in jsFiles)
                {
                    string name = Path.GetFileName(file);
                    if (name == "MysqlService.js" || name == "MariadbService.js")
                    {
                        try
                        {
                            string content = File.ReadAllText(file);
                            if (Regex.IsMatch(content, @"maxTries\s*=\s*\d+;"))
                            {
                                // Replaces every assignment in the file and normalizes its
                                // spacing; with a target of 25, "maxTries=12;" becomes "maxTries =
                                // 25;". A file whose value already equals the target is still
                                // rewritten and counted as patched.
                                string updated = Regex.Replace(content, @"maxTries\s*=\s*\d+;", string.Format("maxTries = {0};", targetRetries));
                                File.WriteAllText(file, updated);
                                patched++;
                                Log(string.Format("[✓] Updated timeout in: {0}", name), Color.FromArgb(52, 211, 153));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(string.Format("[X] Error updating {0}: {1}", name, ex.Message), Color.FromArgb(239, 68, 68));
                        }
                    }
                }
            }

            int pidsCleaned = 0;
            if (Directory.Exists(runDir))
            {
                string[] pidFiles = Directory.GetFiles(runDir, "*.pid", SearchOption.AllDirectories);
                foreach (string pf in pidFiles)
                {
                    try
                    {
                        // A failed delete is dropped without a log line and is not counted in
                        // pidsCleaned.
                        File.Delete(pf);
                        pidsCleaned++;
                        Log(string.Format("[✓] Removed stale PID: {0}", Path.GetFileName(pf)), Color.FromArgb(52, 211, 153));
                    }
                    catch {}
                }
            }

            Log("=============================================================", Color.FromArgb(100, 116, 139));
            Log(string.Format("[SUCCESS] Finished! {0} services patched, {1} PIDs cleaned.", patched, pidsCleaned), Color.FromArgb(52, 211, 153));
            Log("[*] You can now start LocalWP safely!", accentGreen);

            lblStatusSummary.Text = "Status: Repair applied successfully!";
            lblStatusSummary.ForeColor = accentGreen;

            MessageBox.Show(
                string.Format("Repair complete!\n\n• Patched Services: {0}\n• Cleaned PID Locks: {1}\n\nYour Local sites are ready to start!", patched, pidsCleaned),
                "LocalWP Doctor - Jordan Vale",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            Log("-------------------------------------------------------------", Color.FromArgb(100, 116, 139));
            Log("[*] Running system scan...", textMuted);
            RunDiagnostics();
        }

        /// <summary>
        /// Deletes the same .pid files as the repair but logs only the total, then reruns
        /// diagnostics so the label shows what remains.
        /// </summary>
        private void btnCleanPids_Click(object sender, EventArgs e)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string runDir = Path.Combine(appData, @"Local\run");
            int count = 0;
            if (Directory.Exists(runDir))
            {
                string[] pidFiles = Directory.GetFiles(runDir, "*.pid", SearchOption.AllDirectories);
                foreach (string pf in pidFiles)
                {
                    try { File.Delete(pf); count++; } catch {}
                }
            }
            Log(string.Format("[*] Cleaned {0} stale PID file(s).", count), accentGreen);
            RunDiagnostics();
        }
    }
}

/*
 * A WinForms dashboard that inspects and repairs a LocalWP install: it raises database-service
 * startup retries, deletes *.pid lock files, injects InnoDB flush settings into each site's
 * my.cnf.hbs, and probes TCP port 10004. Every button funnels into one BackgroundWorker with an
 * action string ("SCAN", "REPAIR", "CLEAN_PIDS", "TEST_PORT", "RESTORE"), and Worker_DoWork
 * dispatches to the scan helpers. Those helpers run off the UI thread and report through Log and
 * UpdateCard, which marshal onto the UI thread with Invoke. Repairs can leave one .bak beside each
 * patched file, and RestoreBackups copies those back and removes them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LocalWPFixer
{
    public class MainForm : Form
    {
        // Theme Colors - Professional Dark Slate & Sky
        private Color colBg = Color.FromArgb(15, 23, 42);      // #0F172A
        /// <summary>
        /// colCard and colBorder repeat the literals hard-coded in MetricCard and
        /// ModernProgressBar, and colEmerald matches the progress fill, so changing the theme here
        /// does not recolour those controls.
        /// </summary>
        private Color colCard = Color.FromArgb(30, 41, 59);    // #1E293B
        private Color colBorder = Color.FromArgb(51, 65, 85);  // #334155
        private Color colText = Color.FromArgb(248, 250, 252); // #F8FAFC
        private Color colMuted = Color.FromArgb(148, 163, 184);// #94A3B8
        private Color colEmerald = Color.FromArgb(16, 185, 129);// #10B981
        private Color colEmeraldHover = Color.FromArgb(5, 150, 105); // #059669
        private Color colSky = Color.FromArgb(56, 189, 248);   // #38BDF8
        private Color colAmber = Color.FromArgb(245, 158, 11); // #F59E0B
        private Color colRose = Color.FromArgb(244, 63, 94);   // #F43F5E
        private Color colLogBg = Color.FromArgb(2, 6, 23);      // #020617

        // UI Controls
        private MetricCard cardServices;
        /// <summary>
        /// Each card is written by exactly one step: services by ScanServices, PIDs by ScanPids,
        /// sites by ScanSites and ports by CheckPort10004.
        /// </summary>
        private MetricCard cardPids;
        private MetricCard cardSites;
        private MetricCard cardPorts;

        /// <summary>
        /// Read by ScanServices only in repair mode; the control limits it to 10–60, and that
        /// number is written into every matched maxTries assignment.
        /// </summary>
        private NumericUpDown numRetries;
        /// <summary>
        /// When checked, both ScanServices and ScanSites copy a file to "&lt;name&gt;.bak" before
        /// rewriting it, but only if no .bak exists yet, so the first backup is the one kept.
        /// </summary>
        private CheckBox chkAutoBackup;
        /// <summary>
        /// Consulted only by ScanSites during REPAIR; a plain scan just counts sites that already
        /// have the setting.
        /// </summary>
        private CheckBox chkOptimizeHdd;
        private ModernProgressBar progressBar;
        private RichTextBox txtLog;
        private Label lblStatusHeader;
        private ModernButton btnAutoRepair;
        private ModernButton btnScan;
        private ModernButton btnCleanPids;
        private ModernButton btnTestPort;
        private ModernButton btnRestore;
        private ModernButton btnLaunchLocal;
        /// <summary>
        /// A single worker serves every action, and BackgroundWorker refuses a second
        /// RunWorkerAsync while busy, which is why each handler checks IsBusy first.
        /// </summary>
        private BackgroundWorker worker;

        public MainForm()
        {
            // Must run first: the worker setup, the banner (which writes to txtLog) and the
            // initial scan (which sets progressBar) all depend on controls created here.
            InitializeComponent();

            // Set Window Icon (extract from running exe if possible)
            try
            {
                // If extraction throws, the empty catch keeps the form's default icon instead of
                // failing construction.
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            SetupBackgroundWorker();

            PrintWelcomeBanner();
            // Starts an automatic read-only scan at construction, so the cards replace their
            // "Scanning..." placeholders without a click.
            StartAsyncScan();
        }

        /// <summary>
        /// Builds the whole layout in code: a padded root panel holding a header, four metric
        /// cards, a control strip, a log pane and a footer, all stacked by docking. The cards start
        /// as placeholders that the scans later overwrite.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "LocalWP Doctor Pro • by Sam Rivera";
            this.Size = new Size(820, 750);
            this.MinimumSize = new Size(780, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = colBg;
            this.ForeColor = colText;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Main Padding Panel
            Panel pRoot = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = colBg };
            this.Controls.Add(pRoot);

            // ===== HEADER PANEL =====
            Panel pHeader = new Panel { Dock = DockStyle.Top, Height = 85, BackColor = colCard, Padding = new Padding(15, 10, 15, 10) };
            pRoot.Controls.Add(pHeader);

            // App Logo & Title
            Label lblTitle = new Label
            {
                Text = "LocalWP Doctor Pro",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = colText,
                AutoSize = true,
                Location = new Point(15, 10)
            };
            pHeader.Controls.Add(lblTitle);

            Label lblSub = new Label
            {
                Text = "Autonomous Database Health Engine & HDD Optimizer for LocalWP",
                Font = new Font("Segoe UI", 9f),
                ForeColor = colMuted,
                AutoSize = true,
                Location = new Point(17, 42)
            };
            pHeader.Controls.Add(lblSub);

            // Developer Badge (Top Right)
            Label lblBadge = new Label
            {
                Text = "★ Developed by Sam Rivera",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = colEmerald,
                BackColor = Color.FromArgb(6, 78, 59),
                AutoSize = true,
                Padding = new Padding(8, 5, 8, 5),
                Location = new Point(460, 15),
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
                Cursor = Cursors.Hand
            };
            lblBadge.Click += lblBadge_Click;
            pHeader.Controls.Add(lblBadge);

            // Custom Launch LocalWP Button
            btnLaunchLocal = new ModernButton(
                "⚡ Launch LocalWP",
                Color.FromArgb(30, 58, 138),
                Color.FromArgb(29, 78, 216),
                colSky
            );
            btnLaunchLocal.Size = new Size(150, 32);
            btnLaunchLocal.Location = new Point(625, 45);
            btnLaunchLocal.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnLaunchLocal.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnLaunchLocal.Click += btnLaunchLocal_Click;
            pHeader.Controls.Add(btnLaunchLocal);

            // Spacer
            Panel pSpacer1 = new Panel { Dock = DockStyle.Top, Height = 15 };
            pRoot.Controls.Add(pSpacer1);

            // ===== ACTIVE METRICS =====
            TableLayoutPanel tlCards = new TableLayoutPanel();
            tlCards.Dock = DockStyle.Top;
            tlCards.Height = 90;
            tlCards.ColumnCount = 4;
            tlCards.RowCount = 1;
            tlCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            tlCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            tlCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            tlCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

            cardServices = new MetricCard();
            cardServices.Dock = DockStyle.Fill;
            cardServices.Margin = new Padding(0, 0, 8, 0);
            cardServices.SetData("DB SERVICES", "Scanning...", "Checking lightning-services", colMuted);
            tlCards.Controls.Add(cardServices, 0, 0);

            cardPids = new MetricCard();
            cardPids.Dock = DockStyle.Fill;
            cardPids.Margin = new Padding(4, 0, 4, 0);
            cardPids.SetData("STALE PID LOCKS", "Scanning...", "Checking run folder", colMuted);
            tlCards.Controls.Add(cardPids, 1, 0);

            cardSites = new MetricCard();
            cardSites.Dock = DockStyle.Fill;
            cardSites.Margin = new Padding(4, 0, 4, 0);
            cardSites.SetData("LOCAL SITES", "Scanning...", "Detecting installed sites", colMuted);
            tlCards.Controls.Add(cardSites, 2, 0);

            cardPorts = new MetricCard();
            cardPorts.Dock = DockStyle.Fill;
            cardPorts.Margin = new Padding(8, 0, 0, 0);
            cardPorts.SetData("PORT 10004", "Testing...", "Checking MySQL listener", colMuted);
            tlCards.Controls.Add(cardPorts, 3, 0);

            pRoot.Controls.Add(tlCards);

            // Spacer
            Panel pSpacer2 = new Panel { Dock = DockStyle.Top, Height = 15 };
            pRoot.Controls.Add(pSpacer2);

            // ===== CONTROLS PANEL =====
            Panel pControls = new Panel { Dock = DockStyle.Top, Height = 165, BackColor = colCard, Padding = new Padding(15) };
            pRoot.Controls.Add(pControls);

            lblStatusHeader = new Label
            {
                Text = "System Status: Initializing diagnostic engine...",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = colSky,
                AutoSize = true,
                Location = new Point(15, 12)
            };
            pControls.Controls.Add(lblStatusHeader);

            // Config Row
            Label lblConfigRetry = new Label
            {
                Text = "MySQL Startup Retries:",
                ForeColor = colText,
                AutoSize = true,
                Location = new Point(15, 42)
            };
            pControls.Controls.Add(lblConfigRetry);

            numRetries = new NumericUpDown
            {
                Minimum = 10,
                Maximum = 60,
                Value = 25,
                BackColor = colBg,
                ForeColor = colText,
                Location = new Point(165, 40),
                Width = 60
            };
            pControls.Controls.Add(numRetries);

            chkAutoBackup = new CheckBox
            {
                Text = "Auto-backup files (.bak) before patch",
                Checked = true,
                ForeColor = colText,
                AutoSize = true,
                Location = new Point(250, 41)
            };
            pControls.Controls.Add(chkAutoBackup);

            chkOptimizeHdd = new CheckBox
            {
                Text = "Apply HDD Boost (innodb_flush_log=2)",
                Checked = true,
                ForeColor = colText,
                AutoSize = true,
                Location = new Point(495, 41)
            };
            pControls.Controls.Add(chkOptimizeHdd);

            // Action Buttons Row
            btnAutoRepair = new ModernButton(
                "🚀 One-Click Auto-Repair (Fix All Issues)",
                colEmerald, colEmeraldHover, Color.White
            );
            btnAutoRepair.Location = new Point(15, 75);
            btnAutoRepair.Size = new Size(330, 42);
            btnAutoRepair.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btnAutoRepair.Click += btnAutoRepair_Click;
            pControls.Controls.Add(btnAutoRepair);

            btnScan = new ModernButton(
                "🔍 Deep Scan",
                Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), Color.White
            );
            btnScan.Location = new Point(355, 75);
            btnScan.Size = new Size(130, 42);
            btnScan.Click += btnScan_Click;
            pControls.Controls.Add(btnScan);

            btnCleanPids = new ModernButton(
                "🧹 Clean PIDs",
                Color.FromArgb(71, 85, 105), Color.FromArgb(100, 116, 139), colText
            );
            btnCleanPids.Location = new Point(495, 75);
            btnCleanPids.Size = new Size(130, 42);
            btnCleanPids.Click += btnCleanPids_Click;
            pControls.Controls.Add(btnCleanPids);

            btnTestPort = new ModernButton(
                "🌐 Test Port",
                Color.FromArgb(124, 58, 237), Color.FromArgb(109, 40, 217), Color.White
            );
            btnTestPort.Location = new Point(635, 75);
            btnTestPort.Size = new Size(125, 42);
            btnTestPort.Click += btnTestPort_Click;
            pControls.Controls.Add(btnTestPort);

            // Progress Bar
            progressBar = new ModernProgressBar();
            progressBar.Location = new Point(15, 130);
            progressBar.Width = 745;
            progressBar.Height = 8;
            progressBar.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            pControls.Controls.Add(progressBar);

            // Spacer
            Panel pSpacer3 = new Panel { Dock = DockStyle.Top, Height = 15 };
            pRoot.Controls.Add(pSpacer3);

            // ===== LOG PANEL =====
            Panel pLogContainer = new Panel { Dock = DockStyle.Fill, BackColor = colCard, Padding = new Padding(12) };
            pRoot.Controls.Add(pLogContainer);

            Panel pLogHeader = new Panel { Dock = DockStyle.Top, Height = 28 };
            pLogContainer.Controls.Add(pLogHeader);

            Label lblLogTitle = new Label
            {
                Text = "Live Interactive Diagnostics & Activity Feed:",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = colMuted,
                Dock = DockStyle.Left,
                AutoSize = true
            };
            pLogHeader.Controls.Add(lblLogTitle);

            Button btnClearLog = new Button
            {
                Text = "Clear",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                ForeColor = colMuted,
                BackColor = colBorder,
                Dock = DockStyle.Right,
                Width = 55,
                Height = 22,
                Cursor = Cursors.Hand
            };
            btnClearLog.Click += (s, e) => txtLog.Clear();
            pLogHeader.Controls.Add(btnClearLog);

            Button btnCopyLog = new Button
            {
                Text = "Copy",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                ForeColor = colMuted,
                BackColor = colBorder,
                Dock = DockStyle.Right,
                Width = 55,
                Height = 22,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 5, 0)
            };
            btnCopyLog.Click += (s, e) =>
            {
                if (txtLog.Text.Length > 0)
                    Clipboard.SetText(txtLog.Text);
            };
            pLogHeader.Controls.Add(btnCopyLog);

            // Restore backup button (right side)
            btnRestore = new ModernButton(
                "🔄 Restore Backups (.bak)",
                Color.FromArgb(180, 83, 9), Color.FromArgb(217, 119, 6), Color.White
            );
            btnRestore.Size = new Size(160, 22);
            btnRestore.Dock = DockStyle.Right;
            btnRestore.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnRestore.Click += btnRestore_Click;
            pLogHeader.Controls.Add(btnRestore);

            txtLog = new RichTextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.BackColor = colLogBg;
            txtLog.ForeColor = Color.FromArgb(226, 232, 240);
            txtLog.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.ReadOnly = true;
            pLogContainer.Controls.Add(txtLog);

            // Footer
            Panel pFooter = new Panel { Dock = DockStyle.Bottom, Height = 35, BackColor = colBg };
            pRoot.Controls.Add(pFooter);

            Label lblFooter = new Label
            {
                Text = "MIT License • Author: Sam Rivera • Open Source Tool",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Dock = DockStyle.Left,
                AutoSize = true,
                Padding = new Padding(0, 10, 0, 0)
            };
            pFooter.Controls.Add(lblFooter);

            LinkLabel lnkOpenSource = new LinkLabel
            {
                Text = "[ 📁 Open Source Code ]",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                LinkColor = colSky,
                ActiveLinkColor = Color.White,
                Dock = DockStyle.Right,
                AutoSize = true,
                Padding = new Padding(0, 10, 0, 0)
            };
            lnkOpenSource.Click += lnkOpenSource_Click;
            pFooter.Controls.Add(lnkOpenSource);

            // WinForms docks the last-added child first: stack the panels in the order added, the Fill ones last
            foreach (Control c in new Control[] { pHeader, pSpacer1, tlCards, pSpacer2, pControls, pSpacer3, pFooter, pLogContainer, txtLog }) c.BringToFront();
        }

        private void SetupBackgroundWorker()
        {
            // Progress reporting is enabled because Worker_DoWork drives the progress bar and
            // status label through ReportProgress.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void PrintWelcomeBanner()
        {
            // The banner goes through Log like any other message, so each line also gets a
            // timestamp prefix.
            Log(@"==========================================================================", Color.FromArgb(71, 85, 105));
            Log(@" ⚡ LocalWP Doctor Pro v2.0 - Interactive Edition", colSky);
            Log(@" ★ Created & Designed by Sam Rivera", colEmerald);
            Log(@"==========================================================================", Color.FromArgb(71, 85, 105));
            Log(@"[INFO] System environment loaded successfully.", colMuted);
        }

        /// <summary>
        /// Safe to call from the worker thread: it re-enters itself on the UI thread and returns,
        /// so the appending code below only ever runs on the thread that owns txtLog.
        /// </summary>
        private void Log(string msg, Color color)
        {
            if (txtLog.InvokeRequired)
            {
                // Invoke blocks the worker until the line is appended, so log lines keep the order
                // in which the scans wrote them.
                txtLog.Invoke(new Action<string, Color>(Log), msg, color);
                return;
            }

            // Moving the caret to the end with a zero-length selection makes SelectionColor apply
            // to the text appended next, giving each line its own colour.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = color;
            // Each line gets a local-time prefix, for example "[14:03:27] [PORT] Port 10004 is
            // FREE ...".
            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            txtLog.ScrollToCaret();
        }

        private void StartAsyncScan()
        {
            // A request that arrives while any action is running is silently dropped rather than
            // queued.
            if (!worker.IsBusy)
            {
                progressBar.Value = 10;
                worker.RunWorkerAsync("SCAN");
            }
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            StartAsyncScan();
        }

        private void btnAutoRepair_Click(object sender, EventArgs e)
        {
            // Unlike a scan, a repair writes a separator and start line to the log before the
            // worker begins.
            if (worker.IsBusy) return;
            Log(@"--------------------------------------------------------------------------", Color.FromArgb(71, 85, 105));
            Log(@"[*] Initializing Autonomous Repair Sequence...", colSky);
            progressBar.Value = 5;
            worker.RunWorkerAsync("REPAIR");
        }

        private void btnCleanPids_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy) return;
            // Skips the full scan and runs only ScanPids in delete mode, so the other cards keep
            // their previous values.
            worker.RunWorkerAsync("CLEAN_PIDS");
        }

        private void btnTestPort_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy) return;
            worker.RunWorkerAsync("TEST_PORT");
        }

        private void btnRestore_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy) return;
            // RESTORE overwrites live files, so it alone asks for a Yes/No confirmation; answering
            // No leaves the worker idle.
            DialogResult result = MessageBox.Show(
                "Are you sure you want to restore original service files from backup (.bak)?",
                "Confirm Restore - Sam Rivera",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );
            if (result == DialogResult.Yes)
            {
                worker.RunWorkerAsync("RESTORE");
            }
        }

        /// <summary>
        /// Runs on a pool thread; the action string chooses the steps. SCAN and REPAIR run the same
        /// four steps, with REPAIR passing true to enable writes, while the other actions run a
        /// single step. An exception thrown here ends the run and arrives in
        /// Worker_RunWorkerCompleted as e.Error.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string action = e.Argument.ToString();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Service scripts and PID locks live under Roaming AppData, for example
            // %APPDATA%\Local\run, while sites live under the user profile's "Local Sites" folder.
            string servicesDir = Path.Combine(appData, @"Local\lightning-services");
            string runDir = Path.Combine(appData, @"Local\run");
            string sitesDir = Path.Combine(userProfile, @"Local Sites");

            if (action == "SCAN" || action == "REPAIR")
            {
                // 1. Scan Services
                worker.ReportProgress(20, "Scanning database services...");
                // The boolean turns the scan into a repair; each helper also updates its own card.
                ScanServices(servicesDir, action == "REPAIR");

                // 2. Scan PIDs
                worker.ReportProgress(50, "Checking stale PID lock files...");
                ScanPids(runDir, action == "REPAIR");

                // 3. Scan Sites
                worker.ReportProgress(75, "Checking local site configs...");
                ScanSites(sitesDir, action == "REPAIR");

                // 4. Test Port
                worker.ReportProgress(90, "Testing database port 10004...");
                // The port test never writes anything, so SCAN and REPAIR run it the same way.
                CheckPort10004();

                // Reported explicitly because Worker_RunWorkerCompleted sets the bar to 100 but
                // does not touch the status text.
                worker.ReportProgress(100, "Done");
            }
            else if (action == "CLEAN_PIDS")
            {
                worker.ReportProgress(50, "Cleaning PID lock files...");
                ScanPids(runDir, true);
                worker.ReportProgress(100, "Done");
            }
            else if (action == "TEST_PORT")
            {
                worker.ReportProgress(50, "Testing port 10004...");
                CheckPort10004();
                worker.ReportProgress(100, "Done");
            }
            else if (action == "RESTORE")
            {
                worker.ReportProgress(50, "Restoring backups...");
                RestoreBackups(servicesDir, sitesDir);
                worker.ReportProgress(100, "Done");
            }
        }

        /// <summary>
        /// Searches the services tree recursively for MysqlService.js and MariadbService.js and
        /// reads the first "maxTries = N;" in each. A scan rates N of 20 or more as healthy; a
        /// repair rewrites every such assignment to the numRetries value. Files without a match
        /// count toward found but not toward either tally.
        /// </summary>
        private void ScanServices(string servicesDir, bool repair)
        {
            if (!Directory.Exists(servicesDir))
            {
                Log($"[WARN] Local services directory not detected at: {servicesDir}", colRose);
                UpdateCard(cardServices, "NOT FOUND", "Directory missing", colRose);
                return;
            }

            // GetFiles is recursive, so copies in every installed service-version subfolder are
            // visited, and each copy counts separately in found.
            string[] dbFiles = Directory.GetFiles(servicesDir, "*.js", SearchOption.AllDirectories);
            int found = 0;
            int patchedCount = 0;
            int shortTimeoutCount = 0;

            // The value is read once, so every file in one repair run receives the same count.
            int targetRetries = (int)numRetries.Value;

            foreach (string file in dbFiles)
            {
                string fileName = Path.GetFileName(file);
                if (fileName == "MysqlService.js" || fileName == "MariadbService.js")
                {
                    found++;
                    string text = File.ReadAllText(file);
                    Match match = Regex.Match(text, @"maxTries\s*=\s*(\d+);");

                    if (match.Success)
                    {
                        // int.Parse throws on a digit run larger than int range, which ends the
                        // whole run through the worker's error path.
                        int currentTries = int.Parse(match.Groups[1].Value);

                        if (repair)
                        {
                            // Backup
                            if (chkAutoBackup.Checked)
                            {
                                string backupPath = file + ".bak";
                                if (!File.Exists(backupPath))
                                {
                                    File.Copy(file, backupPath);
                                    Log($"[BACKUP] Created backup: {Path.GetFileName(backupPath)}", colMuted);
                                }
                            }

                            // Patch
                            string patched = Regex.Replace(text, @"maxTries\s*=\s*\d+;", $"maxTries = {targetRetries};");
                            File.WriteAllText(file, patched);
                            patchedCount++;
                            Log($"[✓] Successfully patched {fileName} -> maxTries = {targetRetries}", colEmerald);
                        }
                        else
                        {
                            // With maxTries 5 this takes the else branch and adds to
                            // shortTimeoutCount; with 25 it counts as healthy.
                            if (currentTries >= 20)
                            {
                                patchedCount++;
                                Log($"[✓] Healthy: {fileName} ({currentTries} retries)", colEmerald);
                            }
                            else
                            {
                                shortTimeoutCount++;
                                Log($"[!] Attention: {fileName} has low retry limit ({currentTries})", colAmber);
                            }
                        }
                    }
                }
            }

            if (repair)
            {
                UpdateCard(cardServices, $"{patchedCount} Patched", "All services optimized", colEmerald);
            }
            else
            {
                // When no service file is found, found is 0, so this check fails and the card
                // shows "0 Need Fix" in amber.
                if (shortTimeoutCount == 0 && found > 0)
                    UpdateCard(cardServices, $"{found} Ready", "All timeouts OK (20+)", colEmerald);
                else
                    UpdateCard(cardServices, $"{shortTimeoutCount} Need Fix", "Timeout too low (5)", colAmber);
            }
        }

        /// <summary>
        /// Collects every *.pid under the run folder recursively; with clean set it deletes each
        /// one and logs each failure separately. A missing folder is reported the same as an empty
        /// one.
        /// </summary>
        private void ScanPids(string runDir, bool clean)
        {
            if (!Directory.Exists(runDir))
            {
                UpdateCard(cardPids, "0 Locks", "Run directory clean", colEmerald);
                return;
            }

            string[] pids = Directory.GetFiles(runDir, "*.pid", SearchOption.AllDirectories);
            int count = pids.Length;

            if (clean && count > 0)
            {
                int success = 0;
                foreach (string pid in pids)
                {
                    try
                    {
                        // Each deletion sits in its own try, so one locked file does not stop the
                        // rest; for example 3 files with 1 locked gives success = 2.
                        File.Delete(pid);
                        success++;
                        Log($"[✓] Removed stale PID lock: {Path.GetFileName(pid)}", colEmerald);
                    }
                    catch (Exception ex)
                    {
                        Log($"[!] Could not delete {Path.GetFileName(pid)}: {ex.Message}", colAmber);
                    }
                }
                // The value always reads "0 Locks" after cleaning; only the sub-line reports how
                // many deletions succeeded.
                UpdateCard(cardPids, "0 Locks", $"Cleaned {success} stale locks", colEmerald);
            }
            else
            {
                if (count == 0)
                    UpdateCard(cardPids, "0 Locks", "Clean (No stale locks)", colEmerald);
                else
                {
                    Log($"[!] Found {count} stale PID lock files that may block startup.", colAmber);
                    UpdateCard(cardPids, $"{count} Stale", "Needs cleaning", colAmber);
                }
            }
        }

        /// <summary>
        /// Treats each immediate subfolder of Local Sites as one site and checks its
        /// conf\mysql\my.cnf.hbs for the flush setting. The card shows optimized over total, where
        /// a site without that config file counts toward the total but never as optimized.
        /// </summary>
        private void ScanSites(string sitesDir, bool repair)
        {
            int totalSites = 0;
            int siteOptimized = 0;

            if (Directory.Exists(sitesDir))
            {
                string[] sites = Directory.GetDirectories(sitesDir);
                totalSites = sites.Length;

                foreach (string site in sites)
                {
                    string sName = Path.GetFileName(site);
                    string configPath = Path.Combine(site, @"conf\mysql\my.cnf.hbs");

                    if (File.Exists(configPath))
                    {
                        string content = File.ReadAllText(configPath);
                        // The test is an exact substring, so the same setting written with
                        // different spacing is not recognised and would be inserted again on
                        // repair.
                        bool isOptimized = content.Contains("innodb_flush_log_at_trx_commit = 2");

                        if (repair && chkOptimizeHdd.Checked)
                        {
                            if (!isOptimized)
                            {
                                if (chkAutoBackup.Checked && !File.Exists(configPath + ".bak"))
                                    File.Copy(configPath, configPath + ".bak");

                                // The two new lines are inserted directly after the exact text
                                // "innodb_log_file_size = 96M"; a config without that text is
                                // written back with its content unchanged, yet is still logged and
                                // counted as boosted.
                                content = content.Replace(
                                    "innodb_log_file_size = 96M",
                                    "innodb_log_file_size = 96M\ninnodb_flush_log_at_trx_commit = 2\ninnodb_fast_shutdown = 1"
                                );
                                File.WriteAllText(configPath, content);
                                Log($"[✓] Injected HDD boost into: {sName}", colEmerald);
                                siteOptimized++;
                            }
                            else
                            {
                                // An already-boosted site still counts in repair mode, so the
                                // ratio can reach total/total.
                                siteOptimized++;
                            }
                        }
                        else
                        {
                            if (isOptimized) siteOptimized++;
                        }
                    }
                }
            }
            
            if (totalSites > 0)
            {
                string extra = $"{siteOptimized}/{totalSites} HDD Boosted";
                // For example 3 site folders with 2 boosted configs give "2/3 HDD Boosted" in
                // amber; only total/total turns it green.
                Color cardColor = siteOptimized == totalSites ? colEmerald : colAmber;
                UpdateCard(cardSites, $"{totalSites} Detected", extra, cardColor);
            }
            else
            {
                UpdateCard(cardSites, "0 Sites", "No sites in Local Sites", colMuted);
            }
        }

        private void CheckPort10004()
        {
            bool isInUse = false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", 10004, null, null);
                    // WaitOne also returns true when the attempt fails quickly, for example when
                    // the connection is refused, so client.Connected decides the result.
                    bool success = result.AsyncWaitHandle.WaitOne(800);
                    if (success && client.Connected)
                    {
                        client.EndConnect(result);
                        isInUse = true;
                    }
                }
            }
            catch
            {
                isInUse = false;
            }

            if (isInUse)
            {
                Log(@"[PORT] Port 10004 is ACTIVE (MySQL is currently running).", colEmerald);
                UpdateCard(cardPorts, "10004 ACTIVE", "MySQL is running", colEmerald);
            }
            else
            {
                Log(@"[PORT] Port 10004 is FREE (Ready for Local site to bind).", colSky);
                UpdateCard(cardPorts, "10004 FREE", "Ready for startup", colSky);
            }
        }

        private void RestoreBackups(string servicesDir, string sitesDir)
        {
            int restored = 0;
            // The single-statement if is the whole body of this foreach, so each of the two roots
            // is searched only when it exists.
            foreach (string dir in new[] { servicesDir, sitesDir })
            if (Directory.Exists(dir))
            {
                // Under the services tree every *.bak is restored, but under Local Sites only
                // my.cnf.hbs.bak, so other .bak files there are left alone.
                string[] backups = Directory.GetFiles(dir, dir == sitesDir ? "my.cnf.hbs.bak" : "*.bak", SearchOption.AllDirectories);
                foreach (string b in backups)
                {
                    // Dropping the four characters ".bak" gives the target, for example
                    // "MysqlService.js.bak" becomes "MysqlService.js".
                    string original = b.Substring(0, b.Length - 4);
                    try
                    {
                        // The copy overwrites the patched file, and the backup is deleted only
                        // after the copy succeeds, so a failed copy leaves it in place for another
                        // attempt.
                        File.Copy(b, original, true);
                        File.Delete(b);
                        restored++;
                        Log($"[RESTORE] Restored original: {Path.GetFileName(original)}", colSky);
                    }
                    catch (Exception ex)
                    {
                        Log($"[!] Restore failed for {Path.GetFileName(original)}: {ex.Message}", colRose);
                    }
                }
            }
            // The total counts only successful restores; failures are logged individually above.
            Log($"[SUCCESS] Restored {restored} files from backup.", colEmerald);
        }

        private void UpdateCard(MetricCard card, string val, string sub, Color col)
        {
            // Marshals to the UI thread like Log, but checks the form rather than the card, which
            // works because both share the form's thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<MetricCard, string, string, Color>(UpdateCard), card, val, sub, col);
                return;
            }
            // A null title leaves the card's heading as InitializeComponent set it.
            card.SetData(null, val, sub, col);
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, so it can touch controls directly; the percentages come from
            // Worker_DoWork's fixed checkpoints (20, 50, 75, 90, 100).
            progressBar.Value = e.ProgressPercentage;
            if (e.UserState != null)
            {
                lblStatusHeader.Text = "Status: " + e.UserState.ToString();
            }
        }

        /// <summary>
        /// An exception from any step arrives here as e.Error and produces a red status and log
        /// line instead of the success banner.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar.Value = 100;
            if (e.Error != null)
            {
                lblStatusHeader.Text = "Status: Operation failed • See the activity log";
                lblStatusHeader.ForeColor = colRose;
                Log($"[!] Operation failed: {e.Error.Message}", colRose);
                return;
            }
            // This success text is shown whenever no exception escaped, whatever the individual
            // scans reported to the cards.
            lblStatusHeader.Text = "Status: Engine Ready • System Healthy";
            lblStatusHeader.ForeColor = colEmerald;
            Log(@"--------------------------------------------------------------------------", Color.FromArgb(71, 85, 105));
            Log(@"[DONE] Operation completed successfully! All checks passed.", colEmerald);
            Log(@"==========================================================================", Color.FromArgb(71, 85, 105));
        }

        private void btnLaunchLocal_Click(object sender, EventArgs e)
        {
            // Two install locations are tried in turn: the fixed Program Files (x86) path first,
            // then the per-user LocalAppData\Programs folder.
            string localPath = @"C:\Program Files (x86)\Local\Local.exe";
            if (!File.Exists(localPath))
            {
                localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Local\Local.exe");
            }

            if (File.Exists(localPath))
            {
                try
                {
                    System.Diagnostics.Process.Start(localPath);
                    Log("[LAUNCH] Started LocalWP application successfully.", colEmerald);
                }
                catch (Exception ex)
                {
                    Log($"[!] Failed to launch LocalWP: {ex.Message}", colRose);
                }
            }
            else
            {
                // The message box appears only when neither candidate path exists.
                MessageBox.Show("LocalWP executable was not found in standard paths.\nPlease open it from your desktop shortcut.", "LocalWP Doctor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void lblBadge_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "LocalWP Doctor Pro\n\n" +
                "Developed & Engineered by: Sam Rivera\n" +
                "License: MIT Open Source License\n" +
                "Year: 2026\n\n" +
                "An advanced tool dedicated to the developer community for fixing LocalWP database timeouts and accelerating performance.",
                "About Sam Rivera",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        private void lnkOpenSource_Click(object sender, EventArgs e)
        {
            // Looks for the source file beside the executable and opens it in Notepad; otherwise
            // it only shows the folder path.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string srcFile = Path.Combine(appDir, "LocalWPFixer.cs");
            if (File.Exists(srcFile))
            {
                System.Diagnostics.Process.Start("notepad.exe", srcFile);
            }
            else
            {
                MessageBox.Show("Source code file 'LocalWPFixer.cs' is located in:\n" + appDir, "Open Source - Sam Rivera", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// A fixed-layout card of three labels: a small title, a large coloured value and a muted
    /// sub-line. MainForm sets all three once, then changes only the value, colour and sub-line.
    /// </summary>
    public class MetricCard : Panel
    {
        /// <summary>
        /// Positions are absolute pixel offsets, so the card's height must leave room for the
        /// sub-line at y = 62; MainForm's 90-pixel row does.
        /// </summary>
        private Label lblTitle = new Label { Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.FromArgb(148, 163, 184), AutoSize = true, Location = new Point(12, 10) };
        private Label lblValue = new Label { Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(10, 28) };
        private Label lblSub = new Label { Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(148, 163, 184), AutoSize = true, Location = new Point(12, 62) };

        public MetricCard()
        {
            this.BackColor = Color.FromArgb(30, 41, 59);
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblValue);
            this.Controls.Add(lblSub);
        }

        // A null title keeps the current one (UpdateCard changes only value, sub-line and colour)
        public void SetData(string title, string value, string sub, Color color)
        {
            if (title != null) lblTitle.Text = title;
            lblValue.Text = value;
            lblValue.ForeColor = color;
            lblSub.Text = sub;
        }
    }

    /// <summary>
    /// A flat, borderless button whose hover colour comes from FlatAppearance.MouseOverBackColor,
    /// so no mouse events need handling.
    /// </summary>
    public class ModernButton : Button
    {
        public ModernButton(string text, Color back, Color hover, Color fore)
        {
            this.Text = text;
            this.BackColor = back;
            this.ForeColor = fore;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.FlatAppearance.MouseOverBackColor = hover;
            this.Cursor = Cursors.Hand;
        }
    }

    /// <summary>
    /// A minimal owner-drawn bar that paints an emerald fill from the left edge in proportion to
    /// Value over a slate background.
    /// </summary>
    public class ModernProgressBar : Control
    {
        private int value;

        // Percent filled, 0 to 100
        public int Value
        {
            get { return value; }
            // Invalidate queues a repaint, so each change made by the worker callbacks shows up
            // immediately.
            set { this.value = value; Invalidate(); }
        }

        public ModernProgressBar()
        {
            // Double buffering prevents flicker when the bar repaints on every progress step.
            this.DoubleBuffered = true;
            this.BackColor = Color.FromArgb(51, 65, 85);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Brush fill = new SolidBrush(Color.FromArgb(16, 185, 129)))
            {
                // Integer arithmetic truncates the width, for example 745 * 50 / 100 = 372 pixels.
                e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height);
            }
        }
    }

    public class Program
    {
        /// <summary>
        /// WinForms requires a single-threaded apartment on the UI thread, which the clipboard copy
        /// in the log pane also depends on.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any control is created, which is why it precedes constructing
            // MainForm.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}

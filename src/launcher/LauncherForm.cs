/*
 * Runs one start attempt of the trader and shows its progress in a window with a step list, a
 * status line, a log pane and up to three footer buttons. The Shown event calls BeginStart, which
 * resolves the setup, starts a LaunchSession and routes its event, output and finish callbacks
 * through Post onto the UI thread; callbacks from a replaced session are ignored. Event lines
 * update the shared LaunchState and the StepView, and ShowOutcome then switches the window to a
 * success or failure layout and sets ExitCode. While starting, a user close hides the window to a
 * tray icon, and a named event lets another launcher copy bring the window forward. After a
 * success, a ten-second auto-close countdown runs until any key or click stops it, and the cockpit
 * opens either as an installed Edge web app or in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ORBTrader.Launcher
{
    /// <summary>
    /// Also registered as an application message filter, so PreFilterMessage sees queued input
    /// messages; it uses them only to cancel the auto-close countdown.
    /// </summary>
    internal sealed class LauncherForm : Form, IMessageFilter
    {
        /// <summary>
        /// Status colours passed to SetStatus: Muted for progress text and the countdown label,
        /// Good for a clean success, Caution for warnings, and Bad for a failed start.
        /// </summary>
        private static readonly Color Muted = Color.FromArgb(96, 96, 96);
        private static readonly Color Good = Color.FromArgb(15, 123, 15);
        private static readonly Color Caution = Color.FromArgb(157, 93, 0);
        private static readonly Color Bad = Color.FromArgb(196, 43, 28);

        /// <summary>
        /// Win32 message ids that PreFilterMessage counts as user activity; a title-bar click or a
        /// wheel turn stops the countdown just as a key or button press does.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_MOUSEWHEEL = 0x020A;

        // Signalled by a second copy of the launcher to ask this one to come to the front.
        public const string ShowEventName = @"Local\ORBTraderLauncher.Show";

        private readonly Options options;
        private readonly StepView steps;
        private readonly Label heading;
        private readonly Label status;
        private readonly Label badge;
        private readonly Label countdownLabel;
        private readonly ProgressBar bar;
        private readonly TextBox details;
        private readonly LinkLabel detailsToggle;
        private readonly Button[] slots;
        private readonly ToolTip tip;
        private readonly System.Windows.Forms.Timer animation;
        private readonly System.Windows.Forms.Timer countdownTimer;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private readonly TrayBusy trayBusy;
        private readonly EventWaitHandle showEvent;

        /// <summary>
        /// Work for the next click on a tray balloon, set just before each ShowBalloonTip; the
        /// click handler takes and clears it, so one balloon click runs it at most once.
        /// </summary>
        private Action balloonAction;
        /// <summary>
        /// Never reset by BeginStart, so the hide-to-tray hint balloon appears at most once per
        /// window lifetime, even across retries.
        /// </summary>
        private bool hideHintShown;
        /// <summary>
        /// True only inside Reveal(false); ShowWithoutActivation reads it so that Show does not
        /// take focus.
        /// </summary>
        private bool quiet;
        /// <summary>
        /// Replaced with a fresh instance by every BeginStart and shared with the StepView, which
        /// draws from it.
        /// </summary>
        private LaunchState state = new LaunchState();
        /// <summary>
        /// The current session; each callback compares its own session against this field, so
        /// output from a session replaced by Retry is dropped.
        /// </summary>
        private LaunchSession session;
        private Setup setup;
        /// <summary>
        /// True from BeginStart until ShowOutcome; it gates Escape-to-minimize, close-to-tray and
        /// the countdown's own cancellation.
        /// </summary>
        private bool running;
        private int countdown;
        private DateTime startedAt;
        /// <summary>
        /// Stays 1 until an outcome is shown, so closing the window mid-start reports failure.
        /// </summary>
        public int ExitCode = 1;

        public LauncherForm(Options options)
        {
            this.options = options;
            steps = new StepView();
            heading = new Label();
            status = new Label();
            badge = new Label();
            countdownLabel = new Label();
            bar = new ProgressBar();
            details = new TextBox();
            detailsToggle = new LinkLabel();
            slots = new Button[3];
            tip = new ToolTip();
            animation = new System.Windows.Forms.Timer();
            countdownTimer = new System.Windows.Forms.Timer();
            tray = new NotifyIcon();
            trayMenu = new ContextMenuStrip();
            // Opening a named event joins an existing one of the same name, so another copy's Set
            // wakes the watcher thread below; with AutoReset, each Set releases a single wait.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

            SuspendLayout();
            // Layout is written in 96-DPI pixels and scaled by the system DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "ORB Trader";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            KeyPreview = true;
            // This height excludes the details pane; ShowDetails adds or removes the pane's
            // height.
            ClientSize = new Size(580, 530);
            // If the icon cannot be extracted, the form keeps its default icon, and the tray code
            // below falls back to a system icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (ArgumentException)
            {
            }

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 80;
            heading.AutoSize = true;
            heading.Font = new Font("Segoe UI Semibold", 13F);
            heading.Location = new Point(18, 14);
            badge.AutoSize = true;
            badge.Font = new Font("Segoe UI Semibold", 8F);
            badge.Padding = new Padding(6, 2, 6, 2);
            badge.Text = options.Mode.ToUpperInvariant() + (options.Observe ? " · OBSERVE" : "");
            badge.BackColor = options.Mode == "live" ? Color.FromArgb(255, 214, 102) : Color.FromArgb(214, 232, 255);
            badge.ForeColor = options.Mode == "live" ? Color.FromArgb(60, 40, 0) : Color.FromArgb(11, 79, 156);
            // The badge is AutoSize, so its width is only known at layout time; it is
            // right-aligned with the same margin as status.Left. Example: header width 580, badge
            // width 90, status.Left 20 gives x = 470.
            header.Layout += delegate(object s, LayoutEventArgs e)
            {
                badge.Location = new Point(header.ClientSize.Width - badge.Width - status.Left, heading.Top + 6);
            };
            status.AutoEllipsis = true;
            status.Location = new Point(20, 48);
            status.Size = new Size(540, 22);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.Controls.Add(heading);
            header.Controls.Add(badge);
            header.Controls.Add(status);

            steps.Dock = DockStyle.Fill;

            bar.Dock = DockStyle.Bottom;
            bar.Height = 4;
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;

            details.Dock = DockStyle.Bottom;
            details.Height = 170;
            details.Multiline = true;
            details.ReadOnly = true;
            details.WordWrap = false;
            details.ScrollBars = ScrollBars.Both;
            details.BorderStyle = BorderStyle.None;
            details.BackColor = Color.FromArgb(250, 250, 250);
            details.Font = new Font("Consolas", 8.5F);
            details.Visible = false;

            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 60;
            footer.BackColor = Color.FromArgb(243, 243, 243);
            FlowLayoutPanel left = new FlowLayoutPanel();
            left.Dock = DockStyle.Fill;
            left.WrapContents = false;
            left.Padding = new Padding(14, 21, 0, 0);
            detailsToggle.AutoSize = true;
            detailsToggle.Text = "Show details";
            detailsToggle.LinkBehavior = LinkBehavior.HoverUnderline;
            // A single link toggles the pane, and ShowDetails also changes its text.
            detailsToggle.LinkClicked += delegate { ShowDetails(!details.Visible); };
            countdownLabel.AutoSize = true;
            countdownLabel.ForeColor = Muted;
            countdownLabel.Margin = new Padding(16, 0, 0, 0);
            left.Controls.Add(detailsToggle);
            left.Controls.Add(countdownLabel);
            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right;
            right.Width = 400;
            right.FlowDirection = FlowDirection.RightToLeft;
            right.WrapContents = false;
            right.Padding = new Padding(0, 14, 12, 0);
            // The flow runs right to left, so slot 0 is the rightmost button; SetButtons fills the
            // slots from the last choice backwards.
            for (int i = 0; i < slots.Length; i++)
            {
                Button button = new Button();
                button.AutoSize = true;
                button.MinimumSize = new Size(100, 30);
                button.Margin = new Padding(8, 0, 0, 0);
                button.FlatStyle = FlatStyle.System;
                button.Visible = false;
                // One handler serves every slot by reading the Choice from Tag; hidden slots have
                // a null Tag and do nothing.
                button.Click += delegate(object sender, EventArgs e)
                {
                    Choice choice = ((Button)sender).Tag as Choice;
                    if (choice != null) choice.Run();
                };
                slots[i] = button;
                right.Controls.Add(button);
            }
            footer.Controls.Add(left);
            footer.Controls.Add(right);

            // Docked controls are laid out last-added first: the header takes the top, the footer
            // the bottom, then details and the bar stack above the footer, and the steps view
            // fills what is left.
            Controls.Add(steps);
            Controls.Add(bar);
            Controls.Add(details);
            Controls.Add(footer);
            Controls.Add(header);

            // 80 ms frames drive the step animation, and the countdown ticks once per second.
            animation.Interval = 80;
            animation.Tick += delegate { steps.Tick(); };
            countdownTimer.Interval = 1000;
            countdownTimer.Tick += delegate { CountdownTick(); };
            // Starting waits for Shown so the window handle exists; without it, Post would drop
            // callbacks and the Taskbar calls would have no handle.
            Shown += delegate { animation.Start(); BeginStart(); };
            // Removed again in OnFormClosed.
            Application.AddMessageFilter(this);

            tray.Icon = Icon != null ? Icon : SystemIcons.Application;
            trayBusy = new TrayBusy(tray, tray.Icon);
            trayMenu.Items.Add("Show progress", null, delegate { Reveal(true); });
            tray.ContextMenuStrip = trayMenu;
            tray.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) Reveal(true);
            };
            // Take-and-clear, so a second click on the same balloon does nothing.
            tray.BalloonTipClicked += delegate
            {
                Action action = balloonAction;
                balloonAction = null;
                if (action != null) action();
            };

            // Background thread that blocks on the named event and asks the UI thread to bring the
            // window forward each time another copy signals it. The loop ends once the disposed
            // handle makes WaitOne throw, and as a background thread it does not keep the process
            // alive.
            Thread watcher = new Thread(delegate()
            {
                MethodInvoker reveal = delegate { Reveal(true); };
                for (;;)
                {
                    try
                    {
                        showEvent.WaitOne();
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    // The wait runs off the UI thread, so the reveal is marshalled through Post,
                    // which drops it if the window is already gone.
                    Post(reveal);
                }
            });
            watcher.IsBackground = true;
            watcher.Start();

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Example: Mode "live" with Observe set gives "LIVE, observe".
        /// </summary>
        private string ModeText
        {
            get { return options.Mode.ToUpperInvariant() + (options.Observe ? ", observe" : ""); }
        }

        // ----- start-up --------------------------------------------------------------------------

        private void BeginStart()
        {
            // Also the Retry action, so it resets every piece of per-attempt state: the countdown,
            // the step state, the log, the exit code, and the bar and taskbar progress.
            StopCountdown();
            state = new LaunchState();
            steps.State = state;
            details.Clear();
            running = true;
            startedAt = DateTime.UtcNow;
            ExitCode = 1;

            heading.Text = "Starting ORB Trader";
            SetStatus("Each step appears here as it happens.", Muted);
            Text = "ORB Trader — Starting (" + ModeText + ")";
            bar.Style = ProgressBarStyle.Marquee;
            Native.SetProgressBarState(bar, Native.PBST_NORMAL);
            Taskbar.SetState(Handle, TaskbarState.Indeterminate);
            // While starting, the only button minimizes the window; closing hides it to the tray
            // instead (see OnFormClosing).
            SetButtons(new Choice("Minimize", delegate { WindowState = FormWindowState.Minimized; }, false, false));
            tray.Text = TrayBusy.Tip("Starting", null);
            tray.Visible = true;
            trayBusy.Busy = true;
            steps.Invalidate();

            // Setup resolution and session start report problems as LauncherException, which turns
            // straight into a failed outcome without any session.
            try
            {
                setup = Setup.Resolve(options);
                Log("Folder  " + setup.Root);
                Log("Events  " + setup.EventsFile);
                // The local copy gives each callback a fixed identity to compare with the session
                // field. After a Retry the field points to a new session, so late lines from the
                // old one fail the ReferenceEquals check.
                LaunchSession started = new LaunchSession(setup, options);
                session = started;
                started.EventLine += delegate(string line)
                {
                    Post(delegate { if (ReferenceEquals(session, started)) OnEvent(line); });
                };
                started.OutputLine += delegate(string line)
                {
                    Post(delegate { if (ReferenceEquals(session, started)) Log(line); });
                };
                started.Finished += delegate(int code)
                {
                    Post(delegate { if (ReferenceEquals(session, started)) OnFinished(code); });
                };
                // Handlers are attached before Start, so no early line is missed.
                started.Start();
                Log("Running " + setup.Node + " " + started.CommandLine);
            }
            catch (LauncherException exc)
            {
                session = null;
                state.Fail(exc.Message);
                Log(exc.Message);
                ShowOutcome();
            }
        }

        /// <summary>
        /// Queues work onto the UI thread from session or watcher threads. It returns without
        /// running the work if the window is disposed or has no handle yet.
        /// </summary>
        private void Post(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The window was destroyed between the check above and the call.
            }
        }

        /// <summary>
        /// Feeds one session event line into the state, logs any message it returns, and mirrors
        /// the active step into the status line and tray tooltip as Label, or Label plus ": " plus
        /// Detail.
        /// </summary>
        private void OnEvent(string line)
        {
            string message = state.ApplyLine(line);
            if (message != null) Log(message);
            if (!state.Finished)
            {
                Step active = state.ActiveStep();
                if (active != null)
                {
                    SetStatus(active.Label + (active.Detail == null ? "" : ": " + active.Detail), Muted);
                    tray.Text = TrayBusy.Tip("Starting", active.Label);
                }
            }
            steps.Invalidate();
        }

        /// <summary>
        /// The session's last error is passed to Finish alongside the exit code.
        /// </summary>
        private void OnFinished(int code)
        {
            state.Finish(code, session == null ? null : session.LastError);
            running = false;
            ShowOutcome();
        }

        /// <summary>
        /// Reached both from OnFinished and from the LauncherException path in BeginStart. hidden
        /// is captured first, because the failure path may show the window.
        /// </summary>
        private void ShowOutcome()
        {
            running = false;
            bool hidden = !Visible;
            trayBusy.Busy = false;
            // A negative state code becomes 1: -1 gives 1, and 0 stays 0.
            ExitCode = state.ExitCode < 0 ? 1 : state.ExitCode;
            bar.Style = ProgressBarStyle.Blocks;
            bar.Value = 100;
            steps.Invalidate();

            if (state.Succeeded)
            {
                // A "running" status means the bot was already up before this attempt.
                bool already = state.Status == "running";
                bool warned = state.Steps.Exists(delegate(Step step) { return step.State == StepState.Warn; });
                heading.Text = already ? "ORB Trader is already running" : "ORB Trader is running";
                // Warnings take precedence over the already-running message.
                if (warned)
                {
                    SetStatus("Running, with warnings: see the amber steps.", Caution);
                }
                else if (already)
                {
                    SetStatus("Nothing needed starting. The ORB cockpit is where you arm the bot.", Good);
                }
                else
                {
                    SetStatus("The bot is up and DISARMED. Arm it on the ORB cockpit when you are ready.", Good);
                }
                Text = "ORB Trader — Running (" + ModeText + ")";
                Native.SetProgressBarState(bar, Native.PBST_NORMAL);
                Taskbar.SetState(Handle, TaskbarState.NoProgress);
                SetButtons(new Choice("Open ORB cockpit", delegate { OpenCockpitAndClose(); }, true, false),
                           new Choice("Close", delegate { Close(); }, false, true));
                StartCountdown();
                // If the start succeeds while the window is hidden, the tray icon stays up with a
                // balloon that opens the cockpit. Otherwise the icon is removed because the window
                // itself shows the result.
                if (hidden)
                {
                    tray.Text = TrayBusy.Tip("Running", null);
                    balloonAction = delegate { OpenCockpitAndClose(); };
                    tray.ShowBalloonTip(8000, heading.Text, "The bot is up and DISARMED. Click here for the ORB cockpit.", ToolTipIcon.Info);
                }
                else
                {
                    tray.Visible = false;
                }
            }
            else
            {
                tray.Visible = false;
                // A failure while hidden brings the window back without taking focus;
                // Reveal(false) flashes it instead.
                if (hidden) Reveal(false);
                heading.Text = "ORB Trader did not start";
                SetStatus(state.Reason == null ? "The start failed." : state.Reason, Bad);
                Text = "ORB Trader — Did not start";
                Native.SetProgressBarState(bar, Native.PBST_ERROR);
                Taskbar.SetState(Handle, TaskbarState.Error);
                // Fills the taskbar progress completely so the error state is visible.
                Taskbar.SetValue(Handle, 100, 100);
                SetButtons(new Choice("Retry", delegate { BeginStart(); }, true, false),
                           new Choice("Open logs", delegate { OpenLogs(); }, false, false),
                           new Choice("Close", delegate { Close(); }, false, true));
                // Opens the log pane so the failure's output is on screen.
                ShowDetails(true);
                System.Media.SystemSounds.Exclamation.Play();
            }

            // Draws attention when another window has the foreground.
            if (ActiveForm != this) Native.Flash(this);
        }

        private void SetStatus(string text, Color color)
        {
            status.Text = text;
            status.ForeColor = color;
            tip.SetToolTip(status, text);
        }

        /// <summary>
        /// Maps choices to slots from the end. With two choices, slot 0 (rightmost) gets
        /// choices[1], slot 1 gets choices[0], and slot 2 is hidden, so the buttons read left to
        /// right in argument order. Accept and Cancel are cleared first so buttons from the
        /// previous layout do not keep them.
        /// </summary>
        private void SetButtons(params Choice[] choices)
        {
            AcceptButton = null;
            CancelButton = null;
            for (int i = 0; i < slots.Length; i++)
            {
                int index = choices.Length - 1 - i;
                Button button = slots[i];
                if (index < 0)
                {
                    button.Visible = false;
                    button.Tag = null;
                    continue;
                }
                Choice choice = choices[index];
                button.Text = choice.Text;
                button.Tag = choice;
                button.Visible = true;
                if (choice.Accept)
                {
                    AcceptButton = button;
                    button.Focus();
                }
                if (choice.Cancel) CancelButton = button;
            }
        }

        /// <summary>
        /// The early return keeps repeated calls from resizing the window twice. Showing the pane
        /// grows the window by its 170-pixel height, for example from 530 to 700.
        /// </summary>
        private void ShowDetails(bool show)
        {
            if (details.Visible == show) return;
            details.Visible = show;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + (show ? details.Height : -details.Height));
            detailsToggle.Text = show ? "Hide details" : "Show details";
        }

        /// <summary>
        /// Timestamps use local time in HH:mm:ss form.
        /// </summary>
        private void Log(string text)
        {
            details.AppendText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + "\r\n");
        }

        // ----- auto-close ------------------------------------------------------------------------

        private void StartCountdown()
        {
            countdown = 10;
            countdownLabel.Text = "Closes in 10 s";
            countdownTimer.Start();
        }

        private void StopCountdown()
        {
            countdownTimer.Stop();
            countdownLabel.Text = "";
        }

        /// <summary>
        /// Stops if a new attempt is running. Otherwise it counts down once per tick: the label
        /// shows 9 through 1, and the tick that reaches 0 closes the window about ten seconds after
        /// the start.
        /// </summary>
        private void CountdownTick()
        {
            if (running)
            {
                StopCountdown();
                return;
            }
            countdown = countdown - 1;
            if (countdown <= 0)
            {
                countdownTimer.Stop();
                Close();
            }
            else
            {
                countdownLabel.Text = "Closes in " + countdown.ToString(CultureInfo.InvariantCulture) + " s";
            }
        }

        // ----- window behaviour ------------------------------------------------------------------

        public bool PreFilterMessage(ref Message m)
        {
            // Returning false always lets the message continue to its control; the filter only
            // observes while the countdown is enabled.
            if (countdownTimer.Enabled)
            {
                int id = m.Msg;
                if (id == WM_KEYDOWN || id == WM_LBUTTONDOWN
                    || id == WM_RBUTTONDOWN || id == WM_MBUTTONDOWN
                    || id == WM_NCLBUTTONDOWN || id == WM_MOUSEWHEEL)
                {
                    // Any key or click means someone is using the window, so it stays open.
                    StopCountdown();
                }
            }
            return false;
        }

        // ----- cockpit ---------------------------------------------------------------------------

        private void OpenCockpitAndClose()
        {
            // The window closes only if the cockpit actually opened.
            if (OpenCockpit()) Close();
        }

        // Stays open when it cannot open, so there is still something on screen to explain it.
        private bool OpenCockpit()
        {
            string url = "http://localhost:" + (setup == null ? 3737 : setup.ServerPort).ToString(CultureInfo.InvariantCulture) + "/orb";
            try
            {
                string edge = EdgePath();
                string arguments = EdgeAppArguments("ORB Live");
                // The web-app route needs both the Edge executable and a registry entry, and it
                // does not use the URL; otherwise the URL goes to the shell's default handler.
                if (edge != null && arguments != null)
                {
                    // The installed app is started with its own profile and app id.
                    Process.Start(new ProcessStartInfo(edge, arguments) { UseShellExecute = false });
                    return true;
                }
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (System.ComponentModel.Win32Exception exc)
            {
                MessageBox.Show(this, "Could not open " + url + ":\n" + exc.Message, "ORB Trader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (InvalidOperationException exc)
            {
                MessageBox.Show(this, "Could not open " + url + ":\n" + exc.Message, "ORB Trader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Takes the Edge path from launcher.edge_path in the ops runtime settings.json when
        /// present, otherwise the standard install path. It returns null unless the chosen file
        /// exists, and only read and access errors on the settings file are caught.
        /// </summary>
        private string EdgePath()
        {
            string path = null;
            if (setup != null)
            {
                string settings = Path.Combine(Path.Combine(setup.Ops, "runtime"), "settings.json");
                try
                {
                    if (File.Exists(settings))
                    {
                        Dictionary<string, object> root = Json.Object(File.ReadAllText(settings, Encoding.UTF8));
                        Dictionary<string, object> launcher = Json.Value(root, "launcher") as Dictionary<string, object>;
                        path = Json.Text(launcher, "edge_path");
                    }
                }
                catch (IOException)
                {
                    // An unreadable settings file means the default.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            if (string.IsNullOrEmpty(path))
            {
                path = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            }
            return File.Exists(path) ? path : null;
        }

        // Reads the app id and profile of an installed Edge web app from its uninstall entry.
        private static string EdgeAppArguments(string displayName)
        {
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (root == null) return null;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // Each subkey is disposed in finally, including when the loop moves on
                        // with continue.
                        RegistryKey entry = root.OpenSubKey(name);
                        try
                        {
                            if (entry == null || (entry.GetValue("DisplayName") as string) != displayName) continue;
                            string command = entry.GetValue("UninstallString") as string;
                            if (command == null || command.IndexOf("msedge", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            System.Text.RegularExpressions.Match app = System.Text.RegularExpressions.Regex.Match(command, @"--uninstall-app-id=(\w+)");
                            if (!app.Success) continue;
                            string profile = "Default";
                            System.Text.RegularExpressions.Match dir = System.Text.RegularExpressions.Regex.Match(command, "--profile-directory=(\"[^\"]+\"|\\S+)");
                            if (dir.Success) profile = dir.Groups[1].Value.Trim('"');
                            return LaunchSession.Quote("--profile-directory=" + profile) + " --app-id=" + app.Groups[1].Value;
                        }
                        finally
                        {
                            if (entry != null) entry.Dispose();
                        }
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            return null;
        }

        /// <summary>
        /// Uses the most specific existing location: it selects the events file, falls back to its
        /// folder, and with no setup at all opens the configured root or the launcher's own
        /// directory.
        /// </summary>
        private void OpenLogs()
        {
            try
            {
                if (setup != null && File.Exists(setup.EventsFile))
                {
                    Process.Start("explorer.exe", "/select," + LaunchSession.Quote(setup.EventsFile));
                }
                else if (setup != null)
                {
                    Process.Start("explorer.exe", LaunchSession.Quote(Setup.EventsFolder(setup.Ops)));
                }
                else
                {
                    Process.Start("explorer.exe", LaunchSession.Quote(Path.GetFullPath(options.Root ?? AppDomain.CurrentDomain.BaseDirectory)));
                }
            }
            catch (System.ComponentModel.Win32Exception exc)
            {
                MessageBox.Show(this, exc.Message, "ORB Trader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape minimizes only while a start is running; otherwise normal key handling runs,
            // including the Cancel button.
            if (keyData == Keys.Escape && running)
            {
                WindowState = FormWindowState.Minimized;
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Reveal(bool activate)
        {
            // quiet must be set before Show, because Show reads ShowWithoutActivation; it is reset
            // afterwards so later shows activate normally.
            quiet = !activate;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (activate)
            {
                Activate();
            }
            else
            {
                Native.Flash(this);
            }
            quiet = false;
        }

        protected override bool ShowWithoutActivation
        {
            get { return quiet; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close during a start is turned into a hide. Other close reasons, and any
            // close after the outcome, go through normally.
            if (running && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!hideHintShown)
                {
                    hideHintShown = true;
                    balloonAction = delegate { Reveal(true); };
                    tray.ShowBalloonTip(8000, "ORB Trader is still starting", "The start keeps running in the background. Click this icon to see the steps.", ToolTipIcon.Info);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Removes the tray icon and message filter and stops both timers. It also disposes the
        /// named event, so the watcher loop ends at its next wait.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            tray.Visible = false;
            trayBusy.Dispose();
            tray.Dispose();
            showEvent.Dispose();
            Application.RemoveMessageFilter(this);
            animation.Stop();
            countdownTimer.Stop();
            base.OnFormClosed(e);
        }
    }
}

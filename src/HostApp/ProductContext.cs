/*
 * Runs a tray icon that starts and watches a child runner process, sends it commands as lines on
 * its standard input, and reads its status back from a state file. A 700 ms timer drives Poll.
 * Poll ends a runner that has stalled, decides whether to relaunch one that has exited, adopts the
 * newest state, and then Refresh rebuilds the tray menu from that state. Commands that report
 * steps get an events file whose path goes to the runner and to a progress window; login, version
 * switching and sending logs follow the same send-then-poll path. Mutable fields change on the UI
 * thread, and each background thread posts its result back through the captured
 * SynchronizationContext. Quitting closes the runner's input, waits for it on a background thread,
 * and then Finish removes the icon and ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    /// <summary>
    /// Lives for the whole tray session and ends only through ExitThread in Finish, which stops the
    /// message loop that runs this context.
    /// </summary>
    internal sealed class ProductContext : ApplicationContext
    {
        /// <summary>
        /// Opened both by the Run the new Setup item and by a click on the one-time setup hint
        /// balloon.
        /// </summary>
        const string DownloadUrl = "https://vendor.example/download";

        readonly ProductSetup setup;
        readonly NotifyIcon icon;
        readonly ContextMenuStrip menu;
        readonly ToolStripMenuItem header;
        readonly ToolStripMenuItem headerNext;
        readonly ToolStripMenuItem showProgress;
        readonly ToolStripMenuItem openCockpit;
        readonly ToolStripMenuItem openSettings;
        readonly ToolStripMenuItem ibkrLogin;
        readonly ToolStripMenuItem startStop;
        readonly ToolStripMenuItem restart;
        readonly ToolStripMenuItem relaunch;
        readonly ToolStripMenuItem sendLogs;
        readonly ToolStripMenuItem useInstalled;
        readonly ToolStripMenuItem runSetup;
        readonly ToolStripMenuItem quit;
        readonly System.Windows.Forms.Timer poll;
        readonly SessionWindow session;
        /// <summary>
        /// Events files that already got a progress window, so Poll does not open a new window for
        /// the same file on every tick; paths are compared case-insensitively.
        /// </summary>
        readonly HashSet<string> shownEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly SynchronizationContext ui;
        /// <summary>
        /// Named auto-reset event in the Local namespace: any process that opens the same name and
        /// sets it wakes the watcher thread once, and the thread then posts ShowSomething to the UI
        /// thread.
        /// </summary>
        readonly EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ORBTrader.App.Show");
        /// <summary>
        /// Null before the first start, after a failed start, and once Poll has handled an exit;
        /// otherwise it may be a live process or an exited one that has not been handled yet.
        /// </summary>
        Process runner;
        /// <summary>
        /// Last snapshot accepted from the state file; StartRunner replaces it with an empty one so
        /// values from a previous runner do not carry over.
        /// </summary>
        ProductState state = new ProductState();
        ProductProgressForm progress;
        ProductLoginForm login;
        bool quitting;
        bool loginShown;
        /// <summary>
        /// Set when ShowSomething was asked for but ShowTarget answered "wait"; Poll retries
        /// ShowSomething on every tick until the answer changes.
        /// </summary>
        bool showOwed;
        TrayBusy busy;
        /// <summary>
        /// Click action of the latest balloon; each Balloon call overwrites it, and the click
        /// handler clears it before running it, so one click runs it at most once.
        /// </summary>
        Action balloonAction;
        bool hideHintShown;
        /// <summary>
        /// Consecutive ticks in which a hidden progress window stayed Working while the state was
        /// not Busy; after 15 ticks (about 10.5 s at 700 ms) Poll dismisses the window.
        /// </summary>
        int orphanPolls;
        /// <summary>
        /// Starts empty so that the first poll always writes a state line to the log.
        /// </summary>
        string loggedState = "";
        bool sendingLogs;
        // Unique to THIS app process.
        readonly string hostSession = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
            + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        // Restarts this process has done itself, recently.
        readonly List<DateTime> restarts = new List<DateTime>();
        /// <summary>
        /// "pin" makes Poll relaunch whatever the exit code was; Poll sets "frozen" when it kills a
        /// stalled runner; the value is cleared once the exit has been handled.
        /// </summary>
        string relaunchReason;          // why, when we ARE the ones restarting
        /// <summary>
        /// Set to 8 s after a relaunch command; if the runner is still up after that, Poll kills
        /// it.
        /// </summary>
        DateTime? endRunnerAt;          // when asked to leave, for good
        /// <summary>
        /// The At stamp of this runner's state file and the number of consecutive ticks it has
        /// stayed unchanged; RunnerWatch.Frozen judges a stall from both values.
        /// </summary>
        DateTime? quietStamp;
        int quietPolls;
        bool setupHintShown;
        /// <summary>
        /// AlertAt of the last alert shown as a balloon, so each new AlertAt value shows one
        /// balloon.
        /// </summary>
        string shownAlertAt;

        public int ExitCode;

        /// <summary>
        /// Builds the menu, wires the handlers, starts the watcher thread, starts the runner and
        /// then the timer, so the first tick already sees a runner.
        /// </summary>
        public ProductContext(ProductSetup setup)
        {
            this.setup = setup;

            icon = new NotifyIcon();
            menu = new ContextMenuStrip();
            header = new ToolStripMenuItem();
            headerNext = new ToolStripMenuItem();
            showProgress = new ToolStripMenuItem("Show progress");
            openCockpit = new ToolStripMenuItem("Open cockpit");
            openSettings = new ToolStripMenuItem("Settings");
            ibkrLogin = new ToolStripMenuItem("IBKR login and Paper/Live…");
            startStop = new ToolStripMenuItem("Start trading");
            restart = new ToolStripMenuItem("Restart services");
            relaunch = new ToolStripMenuItem("Restart ORB Trader");
            sendLogs = new ToolStripMenuItem("Send logs to support");
            useInstalled = new ToolStripMenuItem("Use the installed version");
            runSetup = new ToolStripMenuItem("Run the new Setup…");
            quit = new ToolStripMenuItem("Quit ORB Trader");
            poll = new System.Windows.Forms.Timer();
            session = new SessionWindow();

            // The header is disabled so it acts only as a status label; headerNext stays hidden
            // until TrayItems supplies a Next line.
            header.Enabled = false; header.Font = new Font(menu.Font, FontStyle.Bold);
            headerNext.Enabled = false; headerNext.Visible = false;
            openCockpit.Click += (sender, args) => { HostLog.Write("click: Open cockpit"); ProductHost.OpenUrl(state.CockpitUrl); };
            openSettings.Click += (sender, args) => { HostLog.Write("click: Settings"); ProductHost.OpenUrl(state.SettingsUrl); };
            ibkrLogin.Click += (sender, args) => { HostLog.Write("click: IBKR login"); ShowLogin(null); };
            sendLogs.Click += (sender, args) => { HostLog.Write("click: Send logs to support"); SendLogs(); };
            // One item does three things, chosen by state: when running it stops after the
            // open-trade check, when a login is owed it opens the login window, and otherwise it
            // sends start.
            startStop.Click += (sender, args) =>
            {
                HostLog.Write("click: " + startStop.Text);
                if (state.Running) { if (Confirm("Stopping trading")) Send("stop", true); }
                else if (state.NeedsLogin) ShowLogin(null);
                else Send("start", true);
            };
            restart.Click += (sender, args) => { HostLog.Write("click: Restart services"); if (Confirm("Restarting")) Send("restart", true); };
            // Clearing the restart history resets the recent-restart count that AfterExit weighs;
            // StartRunner does nothing if the runner is still up.
            relaunch.Click += (sender, args) => { HostLog.Write("click: Restart ORB Trader"); restarts.Clear(); StartRunner(null); };
            useInstalled.Click += (sender, args) => { HostLog.Write("click: " + useInstalled.Text); SwitchRunner(); };
            runSetup.Click += (sender, args) => { HostLog.Write("click: Run the new Setup"); ProductHost.OpenUrl(DownloadUrl); };
            useInstalled.Visible = false; runSetup.Visible = false;
            quit.Click += (sender, args) => { HostLog.Write("click: Quit ORB Trader"); Quit(true); };
            showProgress.Click += (sender, args) => { if (progress != null && !progress.IsDisposed) progress.Reveal(true); };
            showProgress.Visible = false;
            menu.Items.AddRange(new ToolStripItem[]
            {
                header, headerNext, showProgress, new ToolStripSeparator(),
                openCockpit, openSettings, ibkrLogin, new ToolStripSeparator(),
                startStop, restart, relaunch, new ToolStripSeparator(), runSetup, useInstalled, sendLogs, quit
            });
            // Refreshing when the menu opens keeps it current between timer ticks.
            menu.Opening += (sender, args) => Refresh();

            // The thread that created this context is the UI thread; hop to it.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            // ExtractAssociatedIcon throws ArgumentException for a path it cannot use; the generic
            // application icon is used then.
            try { icon.Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
            catch (ArgumentException) { icon.Icon = SystemIcons.Application; }
            icon.ContextMenuStrip = menu;
            icon.Text = "ORB Trader";
            icon.DoubleClick += (sender, args) => ShowSomething();
            // The action is copied and cleared before it runs, so a second click on the same
            // balloon does nothing.
            icon.BalloonTipClicked += (sender, args) => { Action a = balloonAction; balloonAction = null; if (a != null) a(); };
            busy = new TrayBusy(icon, icon.Icon);
            icon.Visible = true;

            // When Windows ends the session, Quit(false) skips the confirmation and uses the short
            // 4.5 s wait.
            session.Ending += () => Quit(false);

            // Blocks on the named event and posts a show request for each signal; it is a
            // background thread, so it does not keep the process alive, and
            // ObjectDisposedException ends it once Finish has disposed the event.
            new Thread(() =>
            {
                while (true)
                {
                    try { show.WaitOne(); } catch (ObjectDisposedException) { return; }
                    ui.Post(s => ShowSomething(), null);
                }
            }) { IsBackground = true }.Start();

            // The tick counts in Poll (for example 15 for orphaned windows) are measured in ticks
            // of this interval.
            poll.Interval = 700;
            poll.Tick += (sender, args) => Poll();
            StartRunner(null);
            poll.Start();
            Refresh();
        }

        /// <summary>
        /// again is the relaunch reason handed to the runner through an environment variable; it is
        /// null for a fresh start.
        /// </summary>
        void StartRunner(string again)
        {
            // Never start a second runner while one is still up.
            if (runner != null && !runner.HasExited) return;
            state = new ProductState();
            try
            {
                Directory.CreateDirectory(setup.Data);
                // Runs setup.Node with the quoted script and "run"; standard input is redirected
                // because it carries the commands, and closing it tells the runner to leave.
                ProcessStartInfo info = new ProcessStartInfo(setup.Node, LaunchSession.Quote(setup.Script) + " run");
                info.WorkingDirectory = setup.Data;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardInput = true;
                // Gives the runner its data root, keyring service name, host version and
                // hostSession; the relaunch reason is set only when one is given.
                info.EnvironmentVariables["DT_OPERATIONS_ROOT"] = setup.Data;
                info.EnvironmentVariables["DT_KEYRING_SERVICE"] = "ORB Trader";
                info.EnvironmentVariables["DT_PRODUCT_HOST_VERSION"] = setup.Version;
                info.EnvironmentVariables["DT_PRODUCT_HOST_SESSION"] = hostSession;
                if (again != null) info.EnvironmentVariables["DT_PRODUCT_RELAUNCH_REASON"] = again;
                runner = Process.Start(info);
                HostLog.Write("runner started: pid " + runner.Id.ToString(CultureInfo.InvariantCulture) + (again == null ? "" : " (again: " + again + ")"));
            }
            catch (Win32Exception ex)
            {
                // On failure runner keeps its old value, which is null or an exited process
                // because the guard above returns for a live one, so no live runner is left.
                HostLog.Write("runner did not start: " + ex.Message);
                ProductHost.Tell("ORB Trader could not start its runner:\n" + ex.Message, MessageBoxIcon.Error);
            }
            catch (IOException ex)
            {
                HostLog.Write("data folder: " + ex.Message);
                ProductHost.Tell("ORB Trader could not create its data folder:\n" + ex.Message, MessageBoxIcon.Error);
            }
        }

        // Write an operator command. Returns the id to match progress against,
        // or null if there is no runner to send it to.
        string Send(string op, bool withEvents, Dictionary<string, object> extra = null)
        {
            if (runner == null || runner.HasExited || quitting) return null;
            string id = Guid.NewGuid().ToString();
            string file = null;
            if (withEvents)
            {
                // A failure to create the folder is ignored here; the path is still sent, and the
                // runner and the progress window get it as it is.
                try { Directory.CreateDirectory(setup.EventsFolder); } catch (IOException) { }
                file = Path.Combine(setup.EventsFolder,
                    DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)
                    + "-" + op + ".jsonl");
            }
            try
            {
                // One JSON-style line per command; Flush makes the line reach the runner now
                // instead of staying in the buffer. A failed write returns null, the same as
                // having no runner, and opens no window.
                runner.StandardInput.WriteLine(ProductHost.OpLine(id, op, file, extra));
                runner.StandardInput.Flush();
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            catch (InvalidOperationException) { return null; }
            // Every op is logged except `preview`, which is the tray's confirm step.
            if (op != "preview") HostLog.Write("sent " + op + " " + id);
            // A progress window opens only after the command was written.
            if (file != null) ShowProgress(file, op);
            return id;
        }

        /// <summary>
        /// Works in three phases: end a stalled or overdue runner, handle an exit, then adopt the
        /// state and drive the UI from it.
        /// </summary>
        void Poll()
        {
            if (runner != null && !runner.HasExited && !quitting)
            {
                ProductState writing = ProductState.Read(setup.StateFile);
                // Only a stamp from this runner's own pid counts; any other file resets the stall
                // count.
                if (writing != null && writing.Pid == runner.Id && writing.At.HasValue)
                {
                    // For example, a stamp that stays the same for three ticks gives quietPolls 3,
                    // and a new stamp sets it back to 1.
                    if (quietStamp.HasValue && quietStamp.Value == writing.At.Value) quietPolls++;
                    else { quietStamp = writing.At; quietPolls = 1; }
                }
                else { quietStamp = null; quietPolls = 0; }

                bool frozen = quietStamp.HasValue
                    && RunnerWatch.Frozen((DateTime.UtcNow - quietStamp.Value).TotalSeconds, quietPolls);
                if (frozen || (endRunnerAt.HasValue && DateTime.UtcNow > endRunnerAt.Value))
                {
                    // A reason that is already set, such as "pin", is kept and not overwritten
                    // with "frozen".
                    if (frozen && relaunchReason == null) relaunchReason = "frozen";
                    HostLog.Write(frozen ? "runner went quiet: ending it"
                                       : "runner did not leave when asked: ending it");
                    endRunnerAt = null; quietStamp = null; quietPolls = 0;
                    // Kill and wait up to 5 s; errors from a process that has already gone are
                    // ignored, and the exit block below can then handle it in the same tick.
                    try { runner.Kill(); runner.WaitForExit(5000); }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                }
            }
            if (runner != null && runner.HasExited && !quitting)
            {
                int code = runner.ExitCode;
                ProductState died = ProductState.Read(setup.StateFile);

                // Restarts older than 10 minutes drop out; for example, restarts 2, 6 and 12
                // minutes ago leave a count of 2 for AfterExit.
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-10);
                restarts.RemoveAll(at => at < cutoff);

                // Every disposition other than "stopped" starts a new runner; "pin" always
                // relaunches, whatever the exit code was.
                string disposition = relaunchReason == "pin"
                    ? "relaunch"
                    : RunnerWatch.AfterExit(code, restarts.Count);
                // When no reason was set, a "relaunch" disposition reports "update" to the new
                // runner and anything else reports "crash".
                string reason = relaunchReason
                    ?? (disposition == "relaunch" ? "update" : "crash");

                HostLog.Write("runner exited: code " + code.ToString(CultureInfo.InvariantCulture)
                    + " -> " + disposition + (died != null && died.Reason != null ? " (" + died.Reason + ")" : ""));
                // Clearing runner stops the next tick from handling the same exit twice.
                runner = null;
                relaunchReason = null;
                endRunnerAt = null;

                // A hidden progress window that is still working for the runner that died is
                // closed.
                if (progress != null && !progress.IsDisposed && progress.Working && !progress.Visible)
                    progress.Dismiss();

                if (disposition == "stopped")
                {
                    string why = died != null && died.Reason != null ? "\n\n" + died.Reason : "";
                    Balloon("ORB Trader stopped", "ORB Trader stopped unexpectedly. Choose Restart ORB Trader in the tray." + why,
                        ToolTipIcon.Error, null);
                }
                else
                {
                    // Only "restart" adds to the recent-restart count; a relaunch for an update or
                    // a pin does not.
                    if (disposition == "restart") restarts.Add(DateTime.UtcNow);
                    StartRunner(reason);
                }
            }

            // Read again after any restart; a file that still names the old pid is rejected below.
            ProductState next = ProductState.Read(setup.StateFile);
            if (next != null)
            {
                // Accept our own runner's file, or one that names no pid.
                if (next.Pid == 0 || runner == null || next.Pid == runner.Id) state = next;
            }
            // A summary such as "setup (login owed)" is logged only when it differs from the last
            // one.
            string loggedAs = state.State + (state.NeedsLogin ? " (login owed)" : "")
                + (state.LastStatus == null ? "" : ", last " + state.LastOp + ": " + state.LastStatus);
            if (loggedAs != loggedState)
            {
                loggedState = loggedAs;
                HostLog.Write("state " + loggedAs + (state.LastReason == null ? "" : " - " + state.LastReason));
            }

            // An events file reported by the runner itself gets a window once, labelled as a
            // start, and only when no window is open.
            if (state.OpEvents != null && !shownEvents.Contains(state.OpEvents) && (progress == null || progress.IsDisposed))
                ShowProgress(state.OpEvents, "start");

            // The login window opens by itself at most once per host process; when the login is
            // unproven, the runner's explanation is passed as the failure text.
            if (state.State == "setup" && (state.NeedsLogin || state.LoginUnproven) && !loginShown)
            {
                loginShown = true;
                ShowLogin(state.LoginUnproven ? state.LastExplain ?? state.LastReason : null);
            }

            if (showOwed)
            {
                string now = ProductHost.ShowTarget(state);
                if (now != "wait") ShowSomething();
            }

            // Counts only while a hidden, working window sits beside a state that is not Busy; any
            // other case resets the count.
            if (progress != null && !progress.IsDisposed && progress.Working && !progress.Visible && !state.Busy)
            {
                if (++orphanPolls >= 15) { orphanPolls = 0; progress.Dismiss(); }
            }
            else orphanPolls = 0;

            Refresh();
        }

        /// <summary>
        /// Each balloon replaces the click action of the last one; a null click clears it.
        /// </summary>
        void Balloon(string title, string text, ToolTipIcon kind, Action click)
        {
            balloonAction = click;
            icon.ShowBalloonTip(8000, title, text, kind);
        }

        void Refresh()
        {
            // TrayItems.For derives every label and enable flag from the state, whether a runner
            // object exists, and whether the app is quitting.
            TrayItems items = TrayItems.For(state, runner != null, quitting);
            string label = items.Label;
            header.Text = "ORB Trader" + (setup.Prototype ? " PROTOTYPE" : "") + " — " + label;
            headerNext.Visible = !string.IsNullOrEmpty(items.Next);
            headerNext.Text = items.Next ?? "";

            // An alert shows one balloon per distinct AlertAt value, and only when it has a title.
            if (!quitting && state.AlertAt != null && state.AlertAt != shownAlertAt
                && !string.IsNullOrEmpty(state.AlertTitle))
            {
                shownAlertAt = state.AlertAt;
                HostLog.Write("alert: " + state.AlertTitle);
                Balloon(state.AlertTitle, state.AlertText ?? "", ToolTipIcon.Warning, null);
            }

            bool window = progress != null && !progress.IsDisposed && progress.Working;
            // The tooltip shows the current step only when a working progress window exists and
            // the runner is busy or quitting.
            bool runnerIsUp = runner != null && (state.Busy || quitting);
            icon.Text = quitting
                ? TrayBusy.Tip("Quitting", null)
                : TrayBusy.Tip(label, runnerIsUp && window ? progress.StepLabel : null);
            busy.Busy = runnerIsUp;

            showProgress.Visible = window;

            openCockpit.Enabled = items.OpenCockpit;
            openSettings.Enabled = items.OpenSettings;
            ibkrLogin.Enabled = items.Login;
            startStop.Text = items.StartStopText;
            startStop.Enabled = items.StartStop;
            restart.Enabled = items.Restart;
            relaunch.Visible = items.RelaunchVisible;
            useInstalled.Visible = items.UseInstalledVisible;
            useInstalled.Text = items.UseInstalledText;
            runSetup.Visible = items.SetupVisible;
            // The setup hint balloon is shown once per process, the first time the Setup item
            // becomes visible.
            if (items.SetupVisible && !setupHintShown)
            {
                // One nudge, pointed at the new Setup.
                setupHintShown = true;
                Balloon("A new ORB Trader Setup is out",
                    "This update needs the new Setup. Click here to open the download page, then run it over this install: your settings stay.",
                    ToolTipIcon.Info, () => ProductHost.OpenUrl(DownloadUrl));
            }
            sendLogs.Enabled = items.SendLogs;
            quit.Enabled = items.Quit;
        }

        /// <summary>
        /// Order of preference: an open progress window, then an open login window, then whatever
        /// ShowTarget picks; "wait" leaves showOwed set so that Poll tries again.
        /// </summary>
        void ShowSomething()
        {
            if (progress != null && !progress.IsDisposed) { progress.Reveal(true); return; }
            if (login != null && !login.IsDisposed) { login.Activate(); return; }
            string target = ProductHost.ShowTarget(state);
            showOwed = target == "wait";
            if (target == "cockpit") ProductHost.OpenUrl(state.CockpitUrl);
            else if (target == "login") ShowLogin(null);
            else if (target == "settings") ProductHost.OpenUrl(state.SettingsUrl);
        }

        /// <summary>
        /// Only one progress window exists at a time; a new one dismisses the old one.
        /// </summary>
        void ShowProgress(string events, string op)
        {
            shownEvents.Add(events);
            if (progress != null && !progress.IsDisposed) progress.Dismiss();
            ProductProgressForm form = new ProductProgressForm(events, op, setup.Prototype, new ProgressActions
            {
                OpenCockpit = () => ProductHost.OpenUrl(state.CockpitUrl),
                ChangeLogin = reason => ShowLogin(reason),
                Retry = () => { HostLog.Write("click: Try again"); Send(op == "login" ? "start" : op, true); },
                SendLogs = () => { HostLog.Write("click: Send logs"); SendLogs(); },
                OpenSettings = () => ProductHost.OpenUrl(state.SettingsUrl),
                Cancel = () => { HostLog.Write("click: Cancel"); Send("cancel", false); }
            });
            progress = form;
            form.HiddenWhileWorking += () =>
            {
                // The hint about hidden windows shows once per process.
                if (hideHintShown) return; hideHintShown = true;
                Balloon("ORB Trader is still working", "It keeps going in the background. Double-click this icon to see the steps.",
                    ToolTipIcon.Info, () => { if (!form.IsDisposed) form.Reveal(true); });
            };
            form.Done += () =>
            {
                // Only a hidden window reports through the tray: success gets a cockpit balloon, a
                // stop gets a balloon, a cancel closes quietly, and anything else brings the
                // window back.
                if (!form.Visible)
                {
                    if (form.Succeeded)
                        Balloon("ORB Trader is running", "The bot is up and DISARMED. Click here for the cockpit.",
                            ToolTipIcon.Info, () => ProductHost.OpenUrl(state.CockpitUrl));
                    else if (form.Stopped)
                        Balloon("ORB Trader stopped trading", "Orders resting at IBKR stay where they are.", ToolTipIcon.Info, null);
                    else if (form.Cancelled) form.Dismiss();
                    else form.Reveal(false);
                }
                Refresh();
            };
            form.Show();
        }

        /// <summary>
        /// Only one login window exists at a time; connected tells the form whether the runner is
        /// running, starting or restarting.
        /// </summary>
        void ShowLogin(string failure)
        {
            if (login != null && !login.IsDisposed) { login.Activate(); return; }
            if (quitting) return;
            bool connected = state.Running || state.State == "starting" || state.State == "restarting";
            login = new ProductLoginForm(setup.Prototype, state.Account, state.LiveAllowed, failure, connected);
            // Lets the form run the open-trade check before it changes the login.
            login.Confirming = () => Confirm("Changing the IBKR login");
            login.Submitted += (username, password, account) =>
            {
                // StartRunner starts the process at once, so Send can write to it right away; if
                // the start failed, Send returns null and the warning is shown.
                if (runner == null || runner.HasExited) StartRunner(null);
                if (Send("login", true, ProductHost.LoginFields(username, password, account)) == null)
                    ProductHost.Tell("ORB Trader could not save the IBKR login because its runner would not start. Use Send logs to support in the tray, then run ORB Trader Setup again.",
                        MessageBoxIcon.Warning);
            };
            login.Show();
        }

        // Hand running to the copy the installer wrote, or back to what it
        // downloaded. Nothing downloads: this only chooses between copies already
        // on disk.
        void SwitchRunner()
        {
            // If the runner reports that it is already pinned or fell back, this clears the marker
            // and asks it to retry the newest release; otherwise it writes the use-installed
            // marker.
            bool ownDecided = state.BootPinned || state.BootFallback;
            string action = ownDecided
                ? "ORB Trader will try the newest version it downloaded again."
                : "ORB Trader will use the version Setup installed, instead of the update it downloaded.";
            string text = action + " It restarts itself to do that. Trading is not stopped.\n\nContinue?";
            if (MessageBox.Show(text, "ORB Trader", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            string folder = Path.Combine(setup.Data, "product");
            // Both marker files hold only an "at" UTC timestamp and are written as UTF-8 without a
            // byte order mark.
            string json = "{\"at\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + "\"}";
            string file;
            try
            {
                Directory.CreateDirectory(folder);
                file = Path.Combine(folder, "use-installed.json");
                if (ownDecided)
                {
                    File.Delete(file);
                    File.WriteAllText(Path.Combine(folder, "retry-release.json"), json, new UTF8Encoding(false));
                }
                else File.WriteAllText(file, json, new UTF8Encoding(false));
            }
            catch (IOException ex) { ProductHost.Tell("ORB Trader could not record that choice:\n" + ex.Message, MessageBoxIcon.Warning); return; }
            catch (UnauthorizedAccessException ex) { ProductHost.Tell("ORB Trader could not record that choice:\n" + ex.Message, MessageBoxIcon.Warning); return; }

            // Restart through the runner, which reads the choice; with no runner
            // left, start one.
            relaunchReason = "pin";
            // With "pin" set, Poll relaunches after the runner exits on its own; with no runner,
            // StartRunner is called directly and the reason is cleared, because no exit will come.
            if (runner == null || runner.HasExited)
            {
                StartRunner("pin");
                relaunchReason = null;
                return;
            }
            Send("relaunch", false);
            // If the runner has not left within 8 s, Poll kills it and relaunches it as a pin.
            endRunnerAt = DateTime.UtcNow.AddSeconds(8);
        }

        // Collect and send operator diagnostics through the runner's script. Output is read async so a full pipe buffer cannot stall the tray; timeout 180s.
        void SendLogs()
        {
            // Only one collection runs at a time; the flag is cleared in SentLogs.
            if (sendingLogs || quitting) return;
            sendingLogs = true;
            Balloon("Collecting logs", "ORB Trader is collecting its logs and sending them to support.", ToolTipIcon.Info, null);
            new Thread(() =>
            {
                string output = null;
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo(setup.Node, LaunchSession.Quote(setup.Script) + " diagnostics --send");
                    info.WorkingDirectory = setup.Data;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.RedirectStandardOutput = true;
                    info.StandardOutputEncoding = new UTF8Encoding(false);
                    info.EnvironmentVariables["DT_OPERATIONS_ROOT"] = setup.Data;
                    using (Process process = Process.Start(info))
                    {
                        Task<string> read = process.StandardOutput.ReadToEndAsync();
                        // Waits up to 180 s and then up to 5 s more for the output read to finish;
                        // on a timeout the process is killed and the output stays null.
                        if (process.WaitForExit(180000))
                        {
                            if (read.Wait(5000)) output = read.Result;
                        }
                        else { try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { } }
                    }
                }
                catch (Win32Exception ex) { HostLog.Write("send logs: " + ex.Message); }
                catch (IOException ex) { HostLog.Write("send logs: " + ex.Message); }
                catch (InvalidOperationException ex) { HostLog.Write("send logs: " + ex.Message); }
                catch (AggregateException ex) { HostLog.Write("send logs: " + ex.Message); }
                // Always posts back, even with null output, so sendingLogs is reset and the user
                // gets a result.
                ui.Post(s => SentLogs(output), null);
            }) { IsBackground = true }.Start();
        }

        void SentLogs(string output)
        {
            sendingLogs = false;
            if (quitting) return;
            bool sent;
            string reference;
            // SendLogsText turns the raw output into the message, whether it was sent, and a
            // reference; null output gives the not-sent path.
            string text = ProductHost.SendLogsText(output, out sent, out reference);
            HostLog.Write(sent ? "logs sent: reference " + reference : "logs not sent");
            if (reference != null)
            {
                // The copied note is added only if the clipboard accepted the text.
                try { Clipboard.SetText(reference); text += " It has been copied."; }
                catch (ExternalException) { }
            }
            ProductHost.Tell(text, sent ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Asks nothing when trading is not running. Otherwise it sends "preview" and reads the
        /// state file every 150 ms for up to 4 s, on the calling thread, until a PreviewId matches.
        /// </summary>
        bool Confirm(string action)
        {
            if (!state.Running) return true;
            string id = Send("preview", false);
            ProductState preview = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(4);
            while (id != null && DateTime.UtcNow < deadline)
            {
                preview = ProductState.Read(setup.StateFile);
                if (preview != null && preview.PreviewId == id) break;
                Thread.Sleep(150);
            }
            bool known = preview != null && id != null && preview.PreviewId == id && preview.PreviewPosition.HasValue;
            // Example: PreviewPosition false and PreviewWorking 2 counts as open and needs the
            // prompt; a known flat account returns true without asking; no answer adds the
            // could-not-confirm line.
            bool open = known && (preview.PreviewPosition.Value || (preview.PreviewWorking ?? 0) > 0);
            if (known && !open) return true;
            string text = (known ? "" : "ORB Trader could not confirm whether a trade is open.\n\n")
                + action + " stops ORB Trader's management of the open trade. Orders resting at IBKR stay. ORB Trader cannot start again until IBKR shows the account flat with no working orders.\n\n"
                + "Continue?";
            return MessageBox.Show(text, "ORB Trader", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
        }

        /// <summary>
        /// Quitting from the tray asks first; a session end does not ask.
        /// </summary>
        void Quit(bool confirm)
        {
            if (quitting) return;
            if (confirm && !Confirm("Quitting")) return;
            HostLog.Write(confirm ? "quitting: asked from the tray" : "quitting: Windows is ending the session");
            // Once quitting is set, Send, Poll and ShowLogin stop acting, so no new command or
            // relaunch can start.
            quitting = true;
            poll.Stop();
            Refresh();
            icon.Text = "ORB Trader — Quitting";

            // Closing the runner's input is its signal to leave.
            Process current = runner;
            try { if (current != null && !current.HasExited) current.StandardInput.Close(); }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            // 150 s when the user quits, 4.5 s when Windows is ending the session.
            int waitMs = confirm ? 150000 : 4500;

            // Finish is posted even if the runner outlives the wait; with no runner it is posted
            // at once.
            new Thread(() =>
            {
                try { if (current != null) current.WaitForExit(waitMs); }
                catch (InvalidOperationException) { }
                ui.Post(s => Finish(), null);
            }) { IsBackground = true }.Start();
        }

        void Finish()
        {
            // Hidden before it is disposed so the icon does not stay in the tray.
            icon.Visible = false;
            icon.Dispose();
            busy.Dispose();
            if (progress != null && !progress.IsDisposed) progress.Dismiss();
            if (login != null && !login.IsDisposed) login.Close();
            // Disposing the event makes the watcher's next WaitOne throw ObjectDisposedException,
            // which ends its loop.
            show.Dispose();
            // Ends the message loop that runs this context.
            ExitThread();
        }
    }
}

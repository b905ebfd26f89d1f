/*
 * Shows a start, stop or restart while it runs by polling an event file, feeding each complete
 * line into LaunchState and showing the result, and it also collects the IBKR login.
 * ProductProgressForm starts a 150 ms timer once shown. Each tick reads the bytes added since the
 * last pass, decodes them, applies every finished line and refreshes the heading, status and
 * checklist. When the state reports finished, OutcomeView.For chooses the ending's words and
 * buttons, and those buttons call the ProgressActions delegates. StatusCheck and OutcomeCheck
 * replay a whole file through the same code and print JSON. ProductLoginForm hands username,
 * password and account to Submitted at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    // The instant feedback between "Start ORB Trader" and the window that owns
    // the product, and the choice of what to do when it miscarries.
    internal sealed class ProgressActions
    {
        public Action OpenCockpit;
        public Action<string> ChangeLogin;
        public Action Retry;
        public Action SendLogs;
        public Action OpenSettings;
        public Action Cancel;
    }

    /// <summary>
    /// The ending chosen for a finished LaunchState. Buttons holds [way, label] pairs in the order
    /// they will be shown.
    /// </summary>
    internal sealed class OutcomeView
    {
        public string Kind;
        public string Heading;
        public string Status;
        public bool Closes;
        public readonly List<string[]> Buttons = new List<string[]>();

        /// <summary>
        /// The checks run in a fixed order: success first, then "stopped", then "cancelled", and
        /// anything else counts as failed. Only "started" gets the open-cockpit button, because
        /// Label has no entry for that way.
        /// </summary>
        public static OutcomeView For(LaunchState state, string op)
        {
            var v = new OutcomeView();
            if (state.Succeeded)
            {
                v.Kind = "started";
                v.Heading = "ORB Trader is running";
                v.Status = "The bot is up and DISARMED. Arm it on the cockpit when you are ready.";
                v.Buttons.Add(new[] { "open-cockpit", "Open cockpit" });
                v.Closes = true;
                return v;
            }
            if (state.Status == "stopped")
            {
                v.Kind = "stopped";
                v.Heading = "ORB Trader stopped trading";
                v.Status = "Orders resting at IBKR stay where they are. Settings are still available from the tray.";
                v.Closes = true;
                return v;
            }
            if (state.Status == "cancelled")
            {
                v.Kind = "cancelled";
                v.Heading = "Start cancelled";
                v.Status = state.Explain ?? "What this start launched was stopped again. Nothing that was running before was touched.";
                v.Closes = state.Explain == null;   // a cleanup failure is worth reading before it closes
                return v;
            }

            v.Kind = "failed";
            // A Reason becomes the heading only when an Explain is there to fill the status. With
            // Reason "Login rejected" and no Explain, the heading stays generic and the status
            // reads "Login rejected".
            bool known = state.Explain != null && state.Reason != null;
            v.Heading = known ? state.Reason : "ORB Trader did not complete that";
            v.Status = state.Explain ?? state.Reason ?? "It did not finish.";

            // Copied so that adding the fallback below leaves state.Actions unchanged.
            var actions = new List<string>(state.Actions);
            // The fallback applies only when the report has neither actions nor a Code, so a
            // failed "restart" or "stop" with no report ends with no buttons.
            if (actions.Count == 0 && state.Code == null)
            {
                // No report at all: offer a new login for a start or a login.
                if (op == "start" || op == "login") actions.Add("change-login");
            }
            string label;
            // Keeps the reported order. A way that Label does not know is dropped.
            foreach (var a in actions)
            {
                label = Label(a);
                if (label != null) v.Buttons.Add(new[] { a, label });
            }
            return v;
        }

        private static string Label(string way)
        {
            switch (way)
            {
                case "retry":         return "Try again";
                case "change-login":  return "Change IBKR login";
                case "send-logs":     return "Send logs";
                case "open-settings": return "Settings";
                default:              return null;    // unknown to this build: no button for it
            }
        }
    }

    /// <summary>
    /// The window while the work is happening. Every word on it comes from
    /// LaunchState.ApplyLine. While the work is in flight it never closes
    /// itself.
    /// </summary>
    internal sealed class ProductProgressForm : Form
    {
        /// <summary>
        /// Used both as the log box height and as the amount ToggleDetails grows or shrinks the
        /// window, so the two stay equal.
        /// </summary>
        private const int DetailsHeight = 150;

        private readonly LaunchState state = new LaunchState();
        private readonly string events;
        private readonly string op;
        private readonly ProgressActions actions;
        private readonly StepView steps;
        private readonly Label heading;
        private readonly Label status;
        private readonly ProgressBar bar;
        /// <summary>
        /// The UTC start of the wait, which StatusText uses to count "Getting ready…" seconds.
        /// </summary>
        private readonly DateTime madeAt = DateTime.UtcNow;
        private readonly FlowLayoutPanel bottom;
        private readonly Button close;
        private readonly Button cancel;
        private readonly Button showDetails;
        private readonly TextBox details;
        private readonly List<Button> ways = new List<Button>();
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// Keeps state between reads, so a multi-byte character split across two ticks still
        /// decodes as one character.
        /// </summary>
        private readonly System.Text.Decoder decoder = new UTF8Encoding(false).GetDecoder();
        /// <summary>
        /// Decoded text after the last newline, held until the rest of its line arrives.
        /// </summary>
        private readonly StringBuilder pending = new StringBuilder();

        /// <summary>
        /// Bytes of the event file already consumed. Each tick seeks here and reads only what is
        /// new.
        /// </summary>
        private long offset;
        /// <summary>
        /// Ticks left before the window closes itself after the ending. A value of -1 means it
        /// never closes itself.
        /// </summary>
        private int countdown = -1;
        /// <summary>
        /// dismissed lets Dismiss close the window mid-work. quiet backs ShowWithoutActivation
        /// during Reveal(false).
        /// </summary>
        private bool dismissed, quiet;

        /// <summary>
        /// Raised when a user close during the work is turned into a hide.
        /// </summary>
        public event Action HiddenWhileWorking;
        public event Action Done;

        public bool Working { get { return !state.Finished; } }
        public bool Succeeded { get { return state.Finished && state.Succeeded; } }
        /// <summary>
        /// Stopped and Cancelled are false until the state has finished, whatever Status holds
        /// before that.
        /// </summary>
        public bool Stopped { get { return state.Finished && state.Status == "stopped"; } }
        public bool Cancelled { get { return state.Finished && state.Status == "cancelled"; } }
        /// <summary>What is happening right now, for the tray's next opening.</summary>
        public string StepLabel { get { var s = state.ActiveStep(); return s == null ? null : s.Label; } }

        /// <summary>
        /// The timer starts only on Shown, so nothing is read before the window first appears.
        /// </summary>
        public ProductProgressForm(string events, string op, bool prototype, ProgressActions actions)
        {
            this.events = events;
            this.op = op;
            this.actions = actions;

            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.0f);
            Text = "ORB Trader" + (prototype ? " PROTOTYPE" : "");
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            ClientSize = new Size(560, 540);
            // If the executable's icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            var header = new Panel { Dock = DockStyle.Top, Height = 108 };
            // The starting heading depends on op. While the work runs it is replaced by
            // state.Title, and Outcome replaces it at the end.
            heading = new Label { AutoEllipsis = true, Font = new Font("Segoe UI Semibold", 13.0f), Location = new Point(18, 14), Size = new Size(524, 28), Text = op == "stop" ? "Stopping ORB Trader" : (op == "restart" ? "Restarting ORB Trader" : "Starting ORB Trader") };
            status = new Label { Location = new Point(20, 46), Size = new Size(520, 52), ForeColor = Color.FromArgb(96, 96, 96), Text = StatusText(state, TimeSpan.Zero) };
            bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 4, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            header.Controls.Add(heading); header.Controls.Add(status); header.Controls.Add(bar);

            // The checklist names the steps, this log shows the receipts.
            steps = new StepView { Dock = DockStyle.Fill, State = state };
            details = new TextBox { Dock = DockStyle.Bottom, Height = DetailsHeight, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, WordWrap = true, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(250, 250, 250), Font = new Font("Consolas", 8.5f), Visible = false };

            bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 12, 12, 0), BackColor = Color.FromArgb(243, 243, 243) };
            close = new Button { Text = "Hide", AutoSize = true, MinimumSize = new Size(88, 30) };
            close.Click += (s, e) => Close();
            // Hidden for a stop, and hidden when there is no Cancel delegate to call.
            cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(88, 30), Visible = op != "stop" && actions != null && actions.Cancel != null };
            // The button disables itself so that Cancel is called once. The window then stays open
            // until the state reports finished.
            cancel.Click += (s, e) => { cancel.Enabled = false; cancel.Text = "Cancelling…"; actions.Cancel(); };
            showDetails = new Button { Text = "Details", AutoSize = true, MinimumSize = new Size(88, 30) };
            showDetails.Click += (s, e) => ToggleDetails();
            // The panel flows right to left, so Hide sits rightmost, then Cancel, then Details.
            bottom.Controls.Add(close); bottom.Controls.Add(cancel); bottom.Controls.Add(showDetails);

            // The Fill control is added first so that it takes whatever space is left after the
            // header, button bar and log box have docked.
            Controls.Add(steps); Controls.Add(details); Controls.Add(bottom); Controls.Add(header);
            // Escape calls Close, which OnFormClosing turns into a hide while the work is running.
            CancelButton = close;

            // Also the divisor for countdown: 10000 / 150 gives 66 ticks, about 9.9 s.
            tick.Interval = 150;
            tick.Tick += (s, e) => Read();
            Shown += (s, e) => tick.Start();
        }

        private void ToggleDetails()
        {
            details.Visible = !details.Visible;
            showDetails.Text = details.Visible ? "Hide details" : "Details";
            // Grows the window by the log's height, so the checklist keeps its size.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + (details.Visible ? DetailsHeight : -DetailsHeight));
            if (details.Visible) { details.SelectionStart = details.TextLength; details.ScrollToCaret(); }
        }

        // Reads what is new since the last pass. FileShare is all three on
        // purpose: the file stays open for the writer.
        private void Read()
        {
            // Called on every pass, including after the work has finished.
            steps.Tick();

            if (state.Finished)
            {
                // The countdown pauses while the details are open, and a countdown of -1 never
                // reaches zero here.
                if (countdown > 0 && !details.Visible && --countdown == 0) Close();
                return;
            }

            try
            {
                // A file that does not exist yet is skipped, and the next tick tries again.
                if (File.Exists(events))
                {
                    using (var stream = new FileStream(events, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(offset, SeekOrigin.Begin);
                        var data = new byte[16384];
                        // UTF-8 yields at most one char per byte, and the spare room holds
                        // characters completed from bytes carried over by the decoder.
                        var chars = new char[16400];
                        int count;
                        while ((count = stream.Read(data, 0, data.Length)) > 0)
                        {
                            // The offset advances only by bytes actually read, so after an
                            // IOException the next tick resumes at the right place.
                            offset += count;
                            pending.Append(chars, 0, decoder.GetChars(data, 0, count, chars, 0));
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Only text up to a newline is applied. A partial last line goes back into pending.
            string all = pending.ToString(); int nl;
            var log = new StringBuilder();
            while ((nl = all.IndexOf('\n')) >= 0)
            {
                var line = state.ApplyLine(all.Substring(0, nl));
                // ApplyLine returns null for lines that are not logged. The timestamp is local
                // time when the line was read, not when it was written.
                if (line != null) log.Append(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).Append("  ").Append(line).Append("\r\n");
                all = all.Substring(nl + 1);
            }
            pending.Length = 0; pending.Append(all);
            if (log.Length > 0) details.AppendText(log.ToString());

            // Title is applied only while the work is running. Outcome sets the final heading.
            if (state.Title != null && !state.Finished && heading.Text != state.Title) heading.Text = state.Title;
            string wording = StatusText(state, DateTime.UtcNow - madeAt);
            // A null wording leaves the current status in place.
            if (wording != null && wording != status.Text) status.Text = wording;

            // Outcome runs once, because every later tick returns early on Finished.
            if (state.Finished) Outcome();
            steps.Invalidate();
        }

        // LaunchState says what is happening; while nothing has begun yet this
        // says how long it has been waiting, so nothing looks frozen.
        public static string StatusText(LaunchState state, TimeSpan waited)
        {
            // An active step gives its label, plus ": " and its detail when there is one. If no
            // step is active but some step is no longer pending, the result is null.
            var now = state.ActiveStep();
            if (now != null) return now.Label + (now.Detail == null ? "" : ": " + now.Detail);
            foreach (var step in state.Steps) if (step.State != StepState.Pending) return null;

            // Waiting time under 1 s gives "Getting ready…", 7 s gives "Getting ready… 7 s", and
            // 75 s gives "Getting ready… 1 m 15 s".
            int secs = (int)waited.TotalSeconds;
            if (secs < 1) return "Getting ready…";
            return "Getting ready… " + (secs < 60 ? "" : (secs / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m ")
                + (secs % 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        // What the window shows for a given event file, written as JSON.
        public static int StatusCheck(string file)
        {
            // Replays the whole file into a fresh state. bar is true while unfinished, and the
            // three texts show the wording at 0, 7 and 75 seconds of waiting.
            var state = new LaunchState();
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8)) state.ApplyLine(line);
            var data = new Dictionary<string, object>();
            data["bar"] = !state.Finished;
            data["atOnce"] = StatusText(state, TimeSpan.Zero);
            data["after7s"] = StatusText(state, TimeSpan.FromSeconds(7));
            data["after75s"] = StatusText(state, TimeSpan.FromSeconds(75));
            Program.WriteStream(Console.OpenStandardOutput(), ProductHost.Ascii(Json.Write(data)) + "\n");
            return 0;
        }

        // The ending's words and buttons for a given event file, written as JSON.
        public static int OutcomeCheck(string file)
        {
            var state = new LaunchState();
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8)) state.ApplyLine(line);
            // The operation comes from DT_OUTCOME_OP and defaults to "start". It matters only for
            // the change-login fallback.
            var view = OutcomeView.For(state, Environment.GetEnvironmentVariable("DT_OUTCOME_OP") ?? "start");
            var data = new Dictionary<string, object>();
            data["kind"] = view.Kind;
            data["heading"] = view.Heading;
            data["status"] = view.Status;
            data["buttons"] = view.Buttons;   // [[way, label]], in the order shown
            data["closes"] = view.Closes;
            Program.WriteStream(Console.OpenStandardOutput(), ProductHost.Ascii(Json.Write(data)) + "\n");
            return 0;
        }

        private void Outcome()
        {
            var view = OutcomeView.For(state, op);
            // From here the window is past the work, so the Hide button becomes Close and a close
            // really closes.
            close.Text = "Close"; bar.Visible = false; cancel.Visible = false;
            heading.Text = view.Heading; status.Text = view.Status;
            // Failed is red, cancelled is grey, and started or stopped is green.
            status.ForeColor = view.Kind == "failed" ? Color.FromArgb(196, 43, 28) : (view.Kind == "cancelled" ? Color.FromArgb(96, 96, 96) : Color.FromArgb(15, 123, 15));
            foreach (var way in view.Buttons) AddWay(way[0], way[1]);
            // 10000 / 150 gives 66 ticks, about 10 s, for "started". 8000 / 150 gives 53 ticks for
            // other endings that close.
            if (view.Closes) countdown = (view.Kind == "started" ? 10000 : 8000) / tick.Interval;
            if (view.Kind == "failed") System.Media.SystemSounds.Exclamation.Play();
            if (Done != null) Done();
        }

        /// <summary>
        /// The status text is captured now, when the button is made, so ChangeLogin later receives
        /// the ending's wording.
        /// </summary>
        private void AddWay(string way, string label)
        {
            var button = new Button { Text = label, AutoSize = true, MinimumSize = new Size(104, 30) };
            var wording = status.Text;
            button.Click += (s, e) =>
            {
                if (actions == null) return;
                // Send logs leaves the window open. Every other way closes the window before
                // calling its delegate.
                if (way == "send-logs")
                {
                    if (actions.SendLogs != null) actions.SendLogs();
                }
                else
                {
                    Close();
                    if (way == "open-cockpit" && actions.OpenCockpit != null) actions.OpenCockpit();
                    else if (way == "retry" && actions.Retry != null) actions.Retry();
                    else if (way == "change-login" && actions.ChangeLogin != null) actions.ChangeLogin(wording);
                    else if (way == "open-settings" && actions.OpenSettings != null) actions.OpenSettings();
                }
            };
            bottom.Controls.Add(button);
            // Index 0 is the Close button, so the ways line up just left of Close in the order
            // added, ahead of Cancel and Details.
            bottom.Controls.SetChildIndex(button, 1 + ways.Count);
            // The first way becomes the Enter key's button.
            if (ways.Count == 0) AcceptButton = button;
            ways.Add(button);
        }

        public void Reveal(bool activate)
        {
            // ShowWithoutActivation reads quiet, so Show does not take focus when activate is
            // false. quiet is reset once the window is showing.
            quiet = !activate;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (activate) Activate(); else Native.Flash(this);   // a notice, not a choice
            quiet = false;
        }

        /// <summary>
        /// Sets dismissed first, so OnFormClosing lets the close through even mid-work.
        /// </summary>
        public void Dismiss() { dismissed = true; Close(); }
        protected override bool ShowWithoutActivation { get { return quiet; } }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close while the work runs becomes a hide. Dismiss, a finished state or
            // any other close reason closes for real.
            if (!dismissed && !state.Finished && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; Hide();
                if (HiddenWhileWorking != null) HiddenWhileWorking();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the polling so no read happens after the window has closed.
            tick.Stop();
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// The window that collects the IBKR login: username, password and account.
    /// A relayed failure reason, when there is one, is shown as the first words
    /// at the person, and a restart says the running bot will be started over.
    /// </summary>
    internal sealed class ProductLoginForm : Form
    {
        private readonly TextBox username = new TextBox();
        private readonly TextBox password = new TextBox();
        private readonly RadioButton paper = new RadioButton();
        private readonly RadioButton live = new RadioButton();
        private readonly Button save = new Button();
        private readonly Button cancel = new Button();

        /// <summary>
        /// Optional check run on Save. Returning false keeps the form open with the entries as
        /// typed.
        /// </summary>
        public Func<bool> Confirming;

        /// <summary>username, password, account.</summary>
        public event Action<string, string, string> Submitted;

        public ProductLoginForm(bool prototype, string account, bool liveAllowed, string failure, bool restarts)
        {
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.0f);
            Text = "ORB Trader" + (prototype ? " PROTOTYPE" : "");
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            // Running top edge for each row. The optional notes push later rows down, and the
            // final value sizes the window.
            int y = 14;
            Controls.Add(new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 13.0f), Location = new Point(18, y), Text = "IBKR login" });
            y += 34;
            Controls.Add(Note("ORB Trader signs IB Gateway in to your Interactive Brokers account for you.", 20, y, 420, 20));
            y += 28;
            if (!string.IsNullOrEmpty(failure))
            {
                var why = Note(failure, 20, y, 420, 68);   // the relayed reason, as the first words
                why.ForeColor = Color.FromArgb(196, 43, 28);
                Controls.Add(why);
                y += 74;
            }
            string verb = restarts ? "Save and restart" : "Save and start";
            if (restarts)
            {
                Controls.Add(Note("ORB Trader is running. " + verb + " stops trading, signs in with this login and starts again. Orders resting at IBKR stay where they are.", 20, y, 420, 38));
                y += 44;
            }
            Controls.Add(Caption("IBKR username", 20, y));
            y += 20;
            username.Location = new Point(20, y); username.Size = new Size(420, 23); username.MaxLength = 64; username.TabIndex = 0;
            Controls.Add(username);
            y += 34;

            Controls.Add(Caption("IBKR password", 20, y));
            y += 20;
            password.Location = new Point(20, y); password.Size = new Size(420, 23); password.MaxLength = 256;
            password.UseSystemPasswordChar = true; password.TabIndex = 1;
            Controls.Add(password);
            y += 34;

            Controls.Add(Caption("Account", 20, y));
            y += 20;
            paper.Text = "Paper"; paper.AutoSize = true; paper.Location = new Point(20, y); paper.TabIndex = 2;
            live.Text = "Live"; live.AutoSize = true; live.Location = new Point(110, y); live.TabIndex = 3; live.Enabled = liveAllowed;
            // Live is preselected only when it is allowed and the account is exactly "live".
            // Anything else selects Paper.
            bool liveNow = liveAllowed && account == "live";
            live.Checked = liveNow; paper.Checked = !liveNow;
            Controls.Add(paper); Controls.Add(live);
            y += 26;
            if (!liveAllowed)
            {
                Controls.Add(Note("This build trades the paper account only.", 20, y, 420, 20));
                y += 24;
            }
            y += 6;

            Controls.Add(Note("Your password is stored in Windows Credential Manager on this PC. After " + verb + ", approve the login in IBKR Mobile on your phone when it asks.", 20, y, 420, 38));
            y += 50;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 12, 12, 0), BackColor = Color.FromArgb(243, 243, 243) };
            cancel.Text = "Cancel"; cancel.AutoSize = true; cancel.MinimumSize = new Size(96, 30); cancel.TabIndex = 5;
            cancel.Click += (s, e) => Close();
            save.Text = verb; save.AutoSize = true; save.MinimumSize = new Size(120, 30); save.TabIndex = 4;
            // Stays disabled until the validator sees a username that is not blank after trimming
            // and any password. The password is never trimmed.
            save.Enabled = false;
            save.Click += (s, e) => Submit();
            buttons.Controls.Add(cancel); buttons.Controls.Add(save);
            Controls.Add(buttons);
            // Sized from the last row plus the button bar, so the height follows whichever notes
            // were added.
            ClientSize = new Size(460, y + buttons.Height);

            AcceptButton = save;
            CancelButton = cancel;
            EventHandler valid = (s, e) => save.Enabled = username.Text.Trim().Length > 0 && password.Text.Length > 0;
            username.TextChanged += valid;
            password.TextChanged += valid;
            // Activates the window and puts the caret in the username box.
            Shown += (s, e) => { Activate(); username.Focus(); };
        }

        private static Label Caption(string text, int x, int y)
        {
            return new Label { AutoSize = true, Location = new Point(x - 2, y), Text = text };
        }

        private static Label Note(string text, int x, int y, int width, int height)
        {
            return new Label { Location = new Point(x - 2, y), Size = new Size(width + 4, height), ForeColor = Color.FromArgb(96, 96, 96), Text = text };
        }

        /// <summary>
        /// Checks the fields again, then asks Confirming. After that it clears the password box,
        /// detaches Submitted so it fires once, closes, and only then hands on username, password
        /// and "live" or "paper".
        /// </summary>
        private void Submit()
        {
            var user = username.Text.Trim();
            var pass = password.Text;
            if (user.Length == 0 || pass.Length == 0) return;
            // The confirmation gets its say before anything is handed on.
            if (Confirming != null && !Confirming()) return;
            password.Clear();
            var handler = Submitted;
            Submitted = null;
            Close();
            if (handler != null) handler(user, pass, live.Checked ? "live" : "paper");
        }
    }
}

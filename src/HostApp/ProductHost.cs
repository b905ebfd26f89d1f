/*
 * Holds the tray host's start and the check commands that print its decisions as one JSON line.
 * Run resolves the setup, takes a session-wide named mutex so a second launch only signals the
 * running copy to show itself, opens HostLog on the data folder and runs a ProductContext message
 * loop. JobProbe starts the runner with "run", writes one op line to its standard input, then
 * polls the events file named in that line until LaunchState reports finished or the runner exits.
 * The other checks call Openable, ShowTarget, TrayItems.For and SendLogsText on input read from a
 * file or argument and print the outcome through Print, which escapes anything outside printable
 * ASCII.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    // The product build: the tray host's start, and the checks that print what it decides.
    internal static class ProductHost
    {
        /// <summary>
        /// Returns 1 when the setup cannot be resolved, 0 when another copy already holds the
        /// mutex, otherwise the context's exit code.
        /// </summary>
        public static int Run(Options options)
        {
            ProductSetup setup;
            try { setup = ProductSetup.Resolve(options); }
            catch (LauncherException ex) { Tell(ex.Message, MessageBoxIcon.Error); return 1; }

            bool first;
            // The Local\ prefix scopes the mutex and the Show event to the current logon session;
            // first is true only for the call that created the mutex.
            using (Mutex one = new Mutex(true, "Local\\ORBTrader.App", out first))
            {
                // When the Show event cannot be opened or access is denied, this copy still quits
                // quietly with 0.
                if (!first)
                {
                    // The copy that runs shows itself.
                    try { using (EventWaitHandle show = EventWaitHandle.OpenExisting("Local\\ORBTrader.App.Show")) show.Set(); }
                    catch (WaitHandleCannotBeOpenedException) { }
                    catch (UnauthorizedAccessException) { }
                    return 0;
                }
                // Open must come before the first Write, because Write does nothing while the log
                // has no folder.
                HostLog.Open(setup.Data);
                HostLog.Write("ORB Trader " + setup.Version + " starting");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ProductContext context = new ProductContext(setup);
                // Blocks until the context ends the message loop; ExitCode is read only after
                // that.
                Application.Run(context);
                HostLog.Write("ORB Trader left: " + context.ExitCode.ToString(CultureInfo.InvariantCulture));
                // Keeps the mutex referenced until the loop has ended, so later launches still
                // find it held.
                GC.KeepAlive(one);
                return context.ExitCode;
            }
        }

        /// <summary>
        /// A resolve failure goes to standard error with exit code 1; success prints the resolved
        /// paths and version.
        /// </summary>
        public static int Check(Options options)
        {
            ProductSetup setup;
            try { setup = ProductSetup.Resolve(options); }
            catch (LauncherException ex) { Program.WriteStream(Console.OpenStandardError(), ex.Message + "\n"); return 1; }
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["install"] = setup.Install;
            data["data"] = setup.Data;
            data["node"] = setup.Node;
            data["script"] = setup.Script;
            data["version"] = setup.Version;
            data["prototype"] = setup.Prototype;
            data["eventsFolder"] = setup.EventsFolder;
            data["stateFile"] = setup.StateFile;
            return Print(data);
        }

        // The tray's work without the tray: one op through a runner, followed to its result.
        public static int JobProbe(Options options)
        {
            // Created before the try so a failure before the runner starts is still reported as
            // LaunchState JSON through Probed.
            LaunchState state = new LaunchState();
            ProductSetup setup;
            Process runner;
            try
            {
                setup = ProductSetup.Resolve(options);
                Directory.CreateDirectory(setup.Data);
                Directory.CreateDirectory(setup.EventsFolder);
                ProcessStartInfo info = new ProcessStartInfo(setup.Node, LaunchSession.Quote(setup.Script) + " run");
                info.WorkingDirectory = setup.Data;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardInput = true;
                info.EnvironmentVariables["DT_OPERATIONS_ROOT"] = setup.Data;
                info.EnvironmentVariables["DT_KEYRING_SERVICE"] = "ORB Trader";
                info.EnvironmentVariables["DT_PRODUCT_HOST_VERSION"] = setup.Version;
                runner = Process.Start(info);
            }
            catch (LauncherException ex) { return Probed(state, ex.Message); }
            catch (Win32Exception ex) { return Probed(state, "The runner did not start: " + ex.Message); }
            catch (IOException ex) { return Probed(state, ex.Message); }

            // The events file name is a UTC stamp to the millisecond, then a dash, the probed op
            // and ".jsonl".
            string events = Path.Combine(setup.EventsFolder,
                DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + "-" + options.JobProbe + ".jsonl");
            // A fresh GUID is the op's id; the probe passes no extra fields.
            runner.StandardInput.WriteLine(OpLine(Guid.NewGuid().ToString(), options.JobProbe, events, null));
            runner.StandardInput.Flush();
            // Counts the pieces already applied; the whole file is re-read each poll but only
            // pieces past this index reach ApplyLine.
            int read = 0;
            while (!state.Finished)
            {
                bool exited = runner.HasExited;   // before the last read, so a result written on the way out counts
                if (File.Exists(events))
                {
                    string[] lines = File.ReadAllText(events, Encoding.UTF8).Split('\n');   // the last piece may be a line still being written
                    // While running, the last piece is held back: for "a\nb\nc" only a and b are
                    // applied and c waits; once exited, every piece is applied, including an empty
                    // one after a final newline.
                    for (; read < lines.Length - (exited ? 0 : 1); read++) state.ApplyLine(lines[read]);
                }
                if (state.Finished) break;
                // A runner that exits without a line that finishes the state is finished with the
                // runner's own exit code.
                if (exited) { state.Finish(runner.ExitCode, null); break; }
                Thread.Sleep(100);
            }
            state.Finish(0, null);
            Program.WriteStream(Console.OpenStandardOutput(), state.ToJson());
            // Closing standard input ends the runner's input stream; an IOException from a pipe
            // already gone is ignored.
            try { runner.StandardInput.Close(); } catch (IOException) { }
            runner.WaitForExit();
            return state.ExitCode;
        }

        /// <summary>
        /// Records the reason with Fail and prints the same JSON shape a completed probe prints.
        /// </summary>
        static int Probed(LaunchState state, string reason)
        {
            state.Fail(reason);
            Program.WriteStream(Console.OpenStandardOutput(), state.ToJson());
            return state.ExitCode;
        }

        // One operator op for the runner's input: {"id","op","events",…extra}, in pure ASCII.
        public static string OpLine(string id, string op, string eventsFile, Dictionary<string, object> extra)
        {
            Dictionary<string, object> line = new Dictionary<string, object>();
            line["id"] = id;
            line["op"] = op;
            line["events"] = eventsFile;
            // Extra keys are copied after id, op and events, so an extra key with one of those
            // names replaces it.
            if (extra != null) foreach (KeyValuePair<string, object> pair in extra) line[pair.Key] = pair.Value;
            return Ascii(Json.Write(line));
        }

        public static Dictionary<string, object> LoginFields(string username, string password, string account)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>();
            fields["username"] = username;
            fields["password"] = password;
            fields["account"] = account;
            return fields;
        }

        /// <summary>
        /// Reads a JSON object from the file and prints the login op line it would send, with id
        /// "check" and a null events path.
        /// </summary>
        public static int LoginLineCheck(string file)
        {
            Dictionary<string, object> login = Json.Object(File.ReadAllText(file, Encoding.UTF8));
            Program.WriteStream(Console.OpenStandardOutput(), OpLine("check", "login", null,
                LoginFields(Json.Text(login, "username"), Json.Text(login, "password"), Json.Text(login, "account"))) + "\n");
            return 0;
        }

        // Every character outside printable ASCII as a JSON \uXXXX escape.
        public static string Ascii(string text)
        {
            StringBuilder ascii = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= 0x20 && c < 0x7f) ascii.Append(c);
                else ascii.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            return ascii.ToString();
        }

        // An absolute http or https address is opened with the shell; nothing else is.
        public static void OpenUrl(string url)
        {
            string why;
            Uri target = Openable(url, out why);
            if (target == null) { Tell(why, MessageBoxIcon.Information); return; }
            // The shell gets the parsed AbsoluteUri, not the raw text that was passed in.
            try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
            catch (Win32Exception ex) { Tell("Could not open " + url + ":\n" + ex.Message, MessageBoxIcon.Warning); }
            catch (InvalidOperationException ex) { Tell("Could not open " + url + ":\n" + ex.Message, MessageBoxIcon.Warning); }
        }

        public static int OpenUrlCheck(string url)
        {
            string why;
            Uri target = Openable(url, out why);
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["opens"] = target != null;
            data["url"] = target == null ? null : target.AbsoluteUri;
            data["why"] = why;
            return Print(data);
        }

        static Uri Openable(string url, out string why)
        {
            why = null;
            Uri uri;
            if (string.IsNullOrEmpty(url)) why = "ORB Trader has no address to open yet. Try again once it is running.";
            else if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                why = "ORB Trader opens only web addresses, so this was not opened:\n" + url;
            else return uri;
            return null;
        }

        // What a double-click on the tray icon shows: cockpit, login, settings, or wait.
        public static string ShowTarget(ProductState state)
        {
            // Order decides ties: a busy state that also needs login shows "wait", and a running
            // state with no cockpit address shows "settings".
            if (state.State == null || state.Busy) return "wait";
            if (state.NeedsLogin || state.LoginUnproven) return "login";
            return state.Running && state.CockpitUrl != null ? "cockpit" : "settings";
        }

        public static int ShowCheck(string file)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            // A null from ProductState.Read is replaced by a new ProductState before deciding.
            data["show"] = ShowTarget(ProductState.Read(file) ?? new ProductState());
            return Print(data);
        }

        public static int TrayItemsCheck(string file)
        {
            TrayItems items = TrayItems.For(ProductState.Read(file) ?? new ProductState(), true, false);
            Dictionary<string, object> data = new Dictionary<string, object>();
            // Each public field of TrayItems becomes a key named after the field, holding that
            // field's value.
            foreach (System.Reflection.FieldInfo field in typeof(TrayItems).GetFields()) data[field.Name] = field.GetValue(items);
            return Print(data);
        }

        // The words for what `diagnostics --send` answered on its last line:
        // {"sent","reference","bundle","reason"}.
        public static string SendLogsText(string output, out bool sent, out string reference)
        {
            // Only the last non-blank line, trimmed, is parsed: for
            // "working\n{"sent":true,"reference":"R1"}\n" the text reads "Your logs were sent to
            // support. Quote reference R1 when you write to them."
            sent = false;
            reference = null;
            string last = null;
            if (output != null)
                foreach (string line in output.Split('\n')) if (line.Trim().Length > 0) last = line.Trim();
            Dictionary<string, object> answer = last == null ? null : Json.Object(last);
            if (answer == null)
                return "ORB Trader could not collect its logs: the diagnostics command gave no answer. Run ORB Trader Setup again if this keeps happening.";
            string bundle = Json.Text(answer, "bundle");
            // Counts as sent only when the value is a boxed boolean true; a string "true" falls
            // through to the not-sent text.
            if (Json.Value(answer, "sent") as bool? == true)
            {
                sent = true;
                reference = Json.Text(answer, "reference");
                return "Your logs were sent to support." + (reference == null ? "" : " Quote reference " + reference + " when you write to them.");
            }
            // Without a reason the text says "no reason was given"; the bundle path is added only
            // when the answer names one.
            string why = Json.Text(answer, "reason") ?? "no reason was given";
            return "Your logs were not sent: " + why + "."
                + (bundle == null ? "" : "\n\nThey are saved in " + bundle + ": attach that file to an email to support.");
        }

        public static int SendLogsCheck(string file)
        {
            bool sent;
            string reference;
            Dictionary<string, object> data = new Dictionary<string, object>();
            // Prints the text together with the sent flag and reference that SendLogsText set
            // through its out parameters.
            data["text"] = SendLogsText(File.ReadAllText(file, Encoding.UTF8), out sent, out reference);
            data["sent"] = sent;
            data["reference"] = reference;
            return Print(data);
        }

        public static void Tell(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(text, "ORB Trader", MessageBoxButtons.OK, icon);
        }

        static int Print(Dictionary<string, object> data)
        {
            // Writes one escaped JSON line to standard output and always returns 0.
            Program.WriteStream(Console.OpenStandardOutput(), Ascii(Json.Write(data)) + "\n");
            return 0;
        }
    }
}

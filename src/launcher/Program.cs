/*
 * Starts an external start command for a managed runtime and reports its progress, either as one
 * JSON summary on stdout or through a single-instance window, with a set of check modes that
 * return early. Main scans the raw arguments, parses them into Options, then dispatches in a fixed
 * order: reduce, job probe, the checks, product setup, headless, and finally the window.
 * Setup.Resolve checks the marker file, locates node and the script, and names a fresh events file
 * for this run. LaunchState folds the command's JSON Lines (plan, step, log, result) into step
 * states and a final result, and ToJson renders that state for both the reduce and headless paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ORBTrader.Launcher {
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      // This scan runs before parsing so a parse error can still be reported somewhere.
      // Array.IndexOf looks at every argument, so any of these flags anywhere in args sends the
      // error to stderr instead of a dialog.
      var rawHeadless = Array.IndexOf(args, "--headless") >= 0
        || Array.IndexOf(args, "--reduce") >= 0
        || Array.IndexOf(args, "--product-check") >= 0
        || Array.IndexOf(args, "--job-probe") >= 0
        || Array.IndexOf(args, "--open-url-check") >= 0
        || Array.IndexOf(args, "--login-line-check") >= 0
        || Array.IndexOf(args, "--show-check") >= 0
        || Array.IndexOf(args, "--tray-check") >= 0
        || Array.IndexOf(args, "--status-check") >= 0
        || Array.IndexOf(args, "--host-log-check") >= 0
        || Array.IndexOf(args, "--send-logs-check") >= 0
        || Array.IndexOf(args, "--outcome-check") >= 0
        || Array.IndexOf(args, "--runner-watch-check") >= 0;
      Options options;
      try {
        options = Options.Parse(args);
      } catch (ArgumentException caught) {
        if (rawHeadless) {
          WriteStream(Console.OpenStandardError(), caught.Message + "\n");
        } else {
          MessageBox.Show(caught.Message, "ORB Trader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Exit code 2 marks a bad command line; a launch that fails is reported through
        // LaunchState, which yields 1 or the command's own code.
        return 2;
      }

      // Replays a saved events file through the same LaunchState the live path uses and prints its
      // JSON. Exit 0 only says the file was reduced; the reduced result can still be a failure.
      if (options.ReducePath != null) {
        var state = new LaunchState();
        foreach (var line in File.ReadAllLines(options.ReducePath, Encoding.UTF8)) state.ApplyLine(line);
        WriteStream(Console.OpenStandardOutput(), state.ToJson());
        return 0;
      }

      // The first non-null option in this chain wins, so if two check flags are given, only the
      // one tested earliest runs.
      if (options.JobProbe != null) return ProductHost.JobProbe(options);

      if (options.OpenUrlCheck != null) return ProductHost.OpenUrlCheck(options.OpenUrlCheck);
      if (options.LoginLineCheck != null) return ProductHost.LoginLineCheck(options.LoginLineCheck);
      if (options.ShowCheck != null) return ProductHost.ShowCheck(options.ShowCheck);
      // A value ending in .json, compared without regard to case, selects the tray items check;
      // any other value goes to TrayBusy.Check.
      if (options.TrayCheck != null) {
        return options.TrayCheck.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
          ? ProductHost.TrayItemsCheck(options.TrayCheck)
          : TrayBusy.Check(options.TrayCheck);
      }
      if (options.OutcomeCheck != null) return ProductProgressForm.OutcomeCheck(options.OutcomeCheck);
      if (options.RunnerWatchCheck != null) return RunnerWatch.Check(options.RunnerWatchCheck);
      if (options.StatusCheck != null) return ProductProgressForm.StatusCheck(options.StatusCheck);
      if (options.HostLogCheck != null) return HostLog.Check(options.HostLogCheck);
      if (options.SendLogsCheck != null) return ProductHost.SendLogsCheck(options.SendLogsCheck);
      // This is tested before Headless, so --headless only takes effect when ProductSetup.Applies
      // is false; ProductCheck then picks Check over Run.
      if (ProductSetup.Applies(options)) return options.ProductCheck ? ProductHost.Check(options) : ProductHost.Run(options);
      if (options.Headless) return Headless(options);

      // The first instance owns a window. A second copy wakes the first, as
      // Start Menu entries expect. The named wake handle is made by the
      // instance behind our window; OpenExisting failing means that window is
      // already past showing itself, and asking again then would only strand
      // a second window that started nothing.
      bool first;
      // The mutex is requested with initial ownership, and first reports whether this process
      // created it. The Local\ prefix keeps the name within the current Windows session.
      using (var launcherLock = new Mutex(true, "Local\\ORBTraderLauncher", out first)) {
        if (!first) {
          try {
            using (var show = EventWaitHandle.OpenExisting("Local\\ORBTraderLauncher.Show")) show.Set();
          } catch (System.Threading.WaitHandleCannotBeOpenedException) {
            Native.FocusOtherInstance();
          } catch (UnauthorizedAccessException) {
            Native.FocusOtherInstance();
          }
          // A second instance always exits 0, whether it signalled the wake event or fell back to
          // focusing the other window.
          return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Keep the launcher's own failures contained and let a start that is
        // already running finish on its own.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // With CatchException mode set, an exception on the UI thread reaches this handler and the
        // message loop keeps running instead of the process ending.
        Application.ThreadException += (sender, e) => MessageBox.Show(
          "The launcher window hit an unexpected error:\n\n" + e.Exception.Message +
          "\n\nA start that had already begun keeps running; the tray icon appears when it finishes.",
          "ORB Trader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        var window = new LauncherForm(options);
        Application.Run(window);
        // Keeps the mutex referenced until the window has closed, so the name stays held for the
        // whole life of the window.
        GC.KeepAlive(launcherLock);
        return window.ExitCode;
      }
    }

    /// <summary>
    /// Runs one launch without a window. A failure in Resolve or in Start is turned into a failed
    /// state through Fail, giving exit 1. Otherwise the session's events feed the state until
    /// Finished signals done, and then the JSON is written once.
    /// </summary>
    static int Headless(Options options) {
      var gate = new object();
      var state = new LaunchState();
      Setup resolved;
      try {
        resolved = Setup.Resolve(options);
      } catch (LauncherException caught) {
        state.Fail(caught.Message);
        WriteStream(Console.OpenStandardOutput(), state.ToJson());
        return state.ExitCode;
      }
      var session = new LaunchSession(resolved, options);
      var done = new ManualResetEvent(false);
      // The gate serializes these callbacks with the final ToJson, because the state is read on
      // the main thread while session callbacks may still arrive.
      session.EventLine += delegate(string line) { lock (gate) state.ApplyLine(line); };
      session.Finished += delegate(int code) {
        // Finish passes session.LastError as the detail, which is only used when no result line
        // arrived before the process ended.
        lock (gate) state.Finish(code, session.LastError);
        done.Set();
      };
      try {
        session.Start();
      } catch (LauncherException caught) {
        state.Fail(caught.Message);
        WriteStream(Console.OpenStandardOutput(), state.ToJson());
        return state.ExitCode;
      }
      // Waits with no timeout. Headless returns only after the session raises Finished.
      done.WaitOne();
      lock (gate) WriteStream(Console.OpenStandardOutput(), state.ToJson());
      return state.ExitCode;
    }

    /// <summary>
    /// Encodes as UTF-8 without a byte order mark, so the output parses directly as JSON. An
    /// IOException during write or flush is dropped, and the exit code is unchanged.
    /// </summary>
    internal static void WriteStream(Stream stream, string text) {
      try {
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
      } catch (IOException) { }
    }
  }

  // A failure the chief wants verbatim: what went wrong, why that matters,
  // what to do next. Prerequisite messages travel through here.
  sealed class LauncherException : Exception {
    public LauncherException(string message) : base(message) { }
  }

  /// <summary>
  /// A null string field means the option was not given; Main's dispatch depends on that. Mode
  /// defaults to live.
  /// </summary>
  sealed class Options {
    public string Mode = "live";
    public bool Observe;
    public string Root;
    public string ReducePath;
    public bool Headless;
    public string Data;
    public bool ProductCheck;
    public string JobProbe;
    public string OpenUrlCheck;
    public string LoginLineCheck;
    public string ShowCheck;
    public string TrayCheck;
    public string StatusCheck;
    public string HostLogCheck;
    public string SendLogsCheck;
    public string OutcomeCheck;
    public string RunnerWatchCheck;

    /// <summary>
    /// Arguments may come in any order, and a repeated one overwrites the earlier value. Bare live,
    /// paper and observe are also accepted, so ["paper", "observe"] gives Mode paper and Observe
    /// true. Anything unrecognised throws with the usage text, which Main turns into exit 2.
    /// </summary>
    public static Options Parse(string[] args) {
      var options = new Options();
      for (var i = 0; i < args.Length; i++) {
        var arg = args[i];
        if (arg == "--observe" || arg == "observe") options.Observe = true;
        else if (arg == "--headless") options.Headless = true;
        else if (arg == "--product-check") options.ProductCheck = true;
        else if (arg == "live" || arg == "paper") options.Mode = arg;
        else if (arg == "--mode" || arg == "--root" || arg == "--reduce" || arg == "--data" || arg == "--job-probe" || arg == "--open-url-check" || arg == "--login-line-check" || arg == "--show-check" || arg == "--tray-check" || arg == "--status-check" || arg == "--host-log-check" || arg == "--send-logs-check" || arg == "--outcome-check" || arg == "--runner-watch-check") {
          // A value flag in last position has nothing to consume, so it throws rather than leaving
          // the field null.
          if (i + 1 >= args.Length) throw new ArgumentException(arg + " needs a value");
          // Takes the next argument as the value and skips it in the loop; the final else branch
          // below is reached only by --reduce.
          var value = args[++i];
          if (arg == "--mode") {
            if (value != "live" && value != "paper") throw new ArgumentException("--mode must be live or paper");
            options.Mode = value;
          } else if (arg == "--root") options.Root = value;
          else if (arg == "--data") options.Data = value;
          else if (arg == "--job-probe") options.JobProbe = value;
          else if (arg == "--open-url-check") options.OpenUrlCheck = value;
          else if (arg == "--login-line-check") options.LoginLineCheck = value;
          else if (arg == "--show-check") options.ShowCheck = value;
          else if (arg == "--tray-check") options.TrayCheck = value;
          else if (arg == "--status-check") options.StatusCheck = value;
          else if (arg == "--host-log-check") options.HostLogCheck = value;
          else if (arg == "--send-logs-check") options.SendLogsCheck = value;
          else if (arg == "--outcome-check") options.OutcomeCheck = value;
          else if (arg == "--runner-watch-check") options.RunnerWatchCheck = value;
          else options.ReducePath = value;
        } else {
          throw new ArgumentException("Unknown argument: " + arg + "\n\nUsage: \"ORB Trader.exe\" [live|paper] [observe]");
        }
      }
      return options;
    }
  }

  // The one JSON shape the start command speaks is small: objects, arrays,
  // strings, and numbers. Parsing here keeps the executable self-contained.
  static class Json {
    /// <summary>
    /// Returns null for malformed text and for valid JSON whose top level is not an object, such as
    /// an array, because the as-cast fails. A null input raises ArgumentNullException, which
    /// derives from ArgumentException, so an unreadable file from ReadText also gives null.
    /// </summary>
    public static Dictionary<string, object> Object(string text) {
      try {
        return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
      } catch (ArgumentException) { return null; }
      catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A null source is tolerated, so lookups on a failed parse return null instead of throwing.
    /// </summary>
    public static object Value(Dictionary<string, object> source, string key) {
      object value;
      return source != null && source.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Non-string values are converted with the invariant culture, so a number 3737 becomes "3737"
    /// whatever the machine locale is.
    /// </summary>
    public static string Text(Dictionary<string, object> source, string key) {
      var value = Value(source, key);
      return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static string Write(object value) {
      return new JavaScriptSerializer().Serialize(value);
    }
  }

  // Where the managed start command lives and where its progress is recorded.
  // The wrapper holds no private memory of a release: the command and every
  // answer come from this command's files, so the wrapper cannot point at a
  // different ops folder than the command does.
  sealed class Setup {
    public string Root;
    public string Ops;
    public string Node;
    public string Script;
    /// <summary>
    /// Used when managed.json is missing, unreadable or has no integer serverPort.
    /// </summary>
    public int ServerPort = 3737;
    public string EventsFile;

    /// <summary>
    /// Each prerequisite is checked in turn, and the first one missing throws a LauncherException
    /// carrying the message the user sees. The root defaults to the executable's folder. The marker
    /// must say status managed and name an existing ops folder. Script and node each come from an
    /// environment override or a default. Finally the events folder is created and pruned, and a
    /// per-run file is named.
    /// </summary>
    public static Setup Resolve(Options options) {
      // GetFullPath resolves a relative --root against the current directory. Trimming the
      // trailing backslash keeps the root free of a final separator even though BaseDirectory
      // normally ends with one.
      var root = Path.GetFullPath(options.Root ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
      var markerFile = Path.Combine(root, ".managed-runtime.json");
      if (!File.Exists(markerFile)) throw new LauncherException(
        "This folder is not on the managed runtime, so there is nothing for the launcher to start:\n" + root +
        "\n\nMigrate it first with: node tools\\release.mjs migrate <release-id> (docs/DEVELOPMENT.md, First managed startup).");
      // An unreadable marker parses to null, so the status test below fails with the migration
      // message rather than an I/O error.
      var marker = Json.Object(ReadText(markerFile));
      if (Json.Text(marker, "status") != "managed") throw new LauncherException(
        "The managed migration has not finished, so starting is disabled. Check it with: node tools\\release.mjs status");
      var ops = Json.Text(marker, "ops");
      if (string.IsNullOrEmpty(ops) || !Directory.Exists(ops)) throw new LauncherException(
        "The operations folder named in .managed-runtime.json does not exist:\n" + ops);

      var script = Environment.GetEnvironmentVariable("DT_LAUNCHER_SCRIPT");
      if (string.IsNullOrEmpty(script)) script = Path.Combine(root, "tools", "release.mjs");
      if (!File.Exists(script)) throw new LauncherException("The start command is missing:\n" + script);

      // node.exe by plain name: the Windows PATH resolves it. The environment
      // override is for the checks, not for end users.
      var node = Environment.GetEnvironmentVariable("DT_LAUNCHER_NODE");
      if (string.IsNullOrEmpty(node)) node = FindOnPath("node.exe");
      if (node == null || !File.Exists(node)) throw new LauncherException(
        "Node.js was not found on PATH. The launcher runs node from PATH, so install Node.js or add it to PATH.");

      // JavaScriptSerializer returns whole numbers in int range as int. A missing file, a
      // fractional or larger number, or a string all fall back to 3737.
      var serverPort = Json.Value(Json.Object(ReadText(Path.Combine(Path.Combine(ops, "runtime"), "managed.json"))), "serverPort");
      var setup = new Setup { Root = root, Ops = ops, Node = node, Script = script, ServerPort = serverPort is int ? (int)serverPort : 3737 };

      var eventsFolder = EventsFolder(ops);
      try { Directory.CreateDirectory(eventsFolder); }
      catch (IOException caught) { throw new LauncherException("Could not create " + eventsFolder + ": " + caught.Message); }
      catch (UnauthorizedAccessException caught) { throw new LauncherException("Could not create " + eventsFolder + ": " + caught.Message); }
      // Pruning runs before this run's file is named, so the new file is never a candidate for
      // deletion.
      Prune(eventsFolder);
      // The name combines a UTC timestamp to the millisecond with the process id, so two launches
      // in the same millisecond still get different files.
      setup.EventsFile = Path.Combine(eventsFolder,
        DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + "-" +
        System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".jsonl");
      return setup;
    }

    public static string EventsFolder(string ops) { return Path.Combine(Path.Combine(ops, "artifacts"), "launcher"); }

    static string ReadText(string file) {
      try { return File.ReadAllText(file, Encoding.UTF8); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns the first folder on PATH that holds the file, so PATH order decides which node is
    /// used. Quotes and spaces around entries are stripped, and an entry whose characters
    /// Path.Combine rejects is skipped.
    /// </summary>
    static string FindOnPath(string name) {
      var path = Environment.GetEnvironmentVariable("PATH") ?? "";
      foreach (var entry in path.Split(';')) {
        var folder = entry.Trim().Trim('"');
        if (folder.Length == 0) continue;
        try { var candidate = Path.Combine(folder, name); if (File.Exists(candidate)) return candidate; } catch (ArgumentException) { }
      }
      return null;
    }

    // Only invocation logs are touched; the JSON Lines the command keeps under
    // ops\logs\events is never the launcher's to delete.
    static void Prune(string folder) {
      try {
        // Age is judged by last write time in UTC, so anything not written for 30 days is removed.
        // A failure on one file skips only that file.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        foreach (var file in Directory.GetFiles(folder, "*.jsonl")) {
          try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
      } catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }
  }

  /// <summary>
  /// StartedAt and EndedAt both have to be set for ToJson to report elapsedMs; otherwise it is
  /// null.
  /// </summary>
  sealed class Step {
    public string Id;
    public string Label;
    public string Explain;
    public string Detail;
    public StepState State;
    public DateTime? StartedAt;
    public DateTime? EndedAt;
  }

  // The whole launch: which step is in which state, what the command answered,
  // and what to do about it. It is fed the same JSON Lines the command writes
  // (docs/DEVELOPMENT.md, "The event stream the launcher reads"), so a window
  // here only ever repeats an answer the command already gave the CLI.
  sealed class LaunchState {
    /// <summary>
    /// Parallel arrays: Labels[i] names Ids[i]. They form the default step list until a plan event
    /// replaces it.
    /// </summary>
    static readonly string[] Ids = { "release", "gateway", "broker", "services", "ready", "hold", "tray", "worker" };
    static readonly string[] Labels = { "Release", "Broker gateway", "Broker login and safety check", "Services", "Bot readiness", "Startup hold", "Tray icon", "Release worker" };

    public string Status;
    public string Reason;
    public string Detail;
    public string Title;
    public string Code;
    public string Explain;
    /// <summary>
    /// ResultExitCode is what the command's result event reported. ExitCode stays at -1 until
    /// Finish or Fail decides the process result.
    /// </summary>
    public int? ResultExitCode;
    public int ExitCode = -1;
    public readonly List<Step> Steps = new List<Step>();
    public readonly List<string> Logs = new List<string>();
    public readonly List<string> Actions = new List<string>();
    /// <summary>
    /// Counts lines that were non-blank but were not applied: bad JSON, an unknown type, an unknown
    /// step id or state, or an empty plan.
    /// </summary>
    public int Ignored;

    public LaunchState() {
      for (var i = 0; i < Ids.Length; i++) {
        Steps.Add(new Step { Id = Ids[i], Label = Labels[i], State = StepState.Pending });
      }
    }

    /// <summary>
    /// Status is set only by Complete, so Finished turns true at the first result, Finish or Fail.
    /// Succeeded treats only started and running as success.
    /// </summary>
    public bool Finished { get { return Status != null; } }
    public bool Succeeded { get { return Status == "started" || Status == "running"; } }

    public Step Find(string id) {
      foreach (var step in Steps) if (step.Id == id) return step;
      return null;
    }

    /// <summary>
    /// If several steps are active, the one latest in plan order is returned.
    /// </summary>
    public Step ActiveStep() {
      Step last = null;
      foreach (var step in Steps) if (step.State == StepState.Active) last = step;
      return last;
    }

    /// <summary>Applies one event; returns a headless display line for it.</summary>
    public string ApplyLine(string line) {
      // Blank or null lines return null without counting as ignored; only non-blank lines that are
      // not applied increase Ignored.
      if (line == null) return null;
      line = line.Trim();
      if (line.Length == 0) return null;
      var record = Json.Object(line);
      if (record == null) { Ignored++; return null; }
      // A missing or unparsable t field falls back to the current UTC time.
      var at = ParseTime(Json.Text(record, "t"));
      var type = Json.Text(record, "type");
      if (type == "step") {
        var step = Find(Json.Text(record, "id"));
        StepState state;
        // TryState rejects pending, so an event cannot move a step back to pending.
        if (step == null || !TryState(Json.Text(record, "state"), out state)) { Ignored++; return null; }
        var detail = Json.Text(record, "detail");
        SetStep(step, state, detail, at);
        // For example, id broker, state done and detail ok give "Broker login and safety check:
        // done — ok".
        return step.Label + ": " + state.ToString().ToLowerInvariant() + (detail == null ? "" : " — " + detail);
      }
      if (type == "log") {
        var text = Json.Text(record, "line") ?? "";
        Logs.Add(text);
        return text;
      }
      if (type == "plan") {
        // Entries missing an id or label, and repeated ids, are skipped. Steps already known are
        // reused with their state and timing. Steps left out of the new plan are dropped, and the
        // plan's order becomes the display order.
        var items = Json.Value(record, "steps") as object[];
        var planned = new List<Step>();
        var seen = new HashSet<string>();
        if (items != null) foreach (var item in items) {
          var entry = item as Dictionary<string, object>;
          var id = Json.Text(entry, "id");
          var label = Json.Text(entry, "label");
          if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(label) || !seen.Add(id)) continue;
          // Keep a step's timing when the plan is said again; only its words
          // and whether it will be needed change.
          var step = Find(id) ?? new Step { Id = id };
          step.Id = id;
          step.Label = label;
          step.Explain = Json.Text(entry, "explain");
          planned.Add(step);
        }
        // An empty or unusable plan is ignored and leaves the current step list in place.
        if (planned.Count == 0) { Ignored++; return null; }
        Steps.Clear();
        Steps.AddRange(planned);
        Title = Json.Text(record, "title");
        var names = new List<string>();
        foreach (var step in Steps) names.Add(step.Label);
        return "Plan: " + string.Join(", ", names.ToArray());
      }
      if (type == "result") {
        var code = Json.Value(record, "exitCode");
        // Only the first result sets Code, Explain and Actions. Complete also ignores later calls,
        // so a second result only returns a line that repeats the first status.
        if (!Finished) {
          Code = Json.Text(record, "code");
          Explain = Json.Text(record, "explain");
          var actions = Json.Value(record, "actions") as object[];
          if (actions != null) foreach (var action in actions) if (action is string) Actions.Add((string)action);
        }
        // A result without a status counts as failed, and exitCode is kept only when it is an int.
        Complete(Json.Text(record, "status") ?? "failed", Json.Text(record, "reason"), Json.Text(record, "detail"), code is int ? (int?)code : null, at);
        return "Result: " + Status + (Reason == null ? "" : " — " + Reason) + (Detail == null ? "" : " (" + Detail + ")");
      }
      Ignored++;
      return null;
    }

    /// <summary>
    /// On success, active steps are closed as done and pending ones become skipped. On failure,
    /// only active steps turn failed and carry the reason, for example reason X and detail Y give
    /// "X · Y", and the other steps keep their state.
    /// </summary>
    public void Complete(string status, string reason, string detail, int? exitCode, DateTime at) {
      if (Finished) return;
      Status = status;
      Reason = reason;
      Detail = detail;
      ResultExitCode = exitCode;
      var why = reason == null ? null : (detail == null ? reason : reason + " · " + detail);
      foreach (var step in Steps) {
        if (Succeeded) {
          if (step.State == StepState.Active) SetStep(step, StepState.Done, null, at);
          else if (step.State == StepState.Pending) step.State = StepState.Skipped;
        } else {
          if (step.State == StepState.Active) SetStep(step, StepState.Failed, why, at);
        }
      }
    }

    public void Finish(int processExitCode, string lastError) {
      if (!Finished) Complete("failed", "The start command exited with code " + processExitCode.ToString(CultureInfo.InvariantCulture) + " without reporting a result", lastError, processExitCode, DateTime.UtcNow);
      // A command that reports refused but exits 0 is still a failed start.
      ExitCode = processExitCode == 0 ? (ResultExitCode ?? 0) : processExitCode;
      if (ExitCode == 0 && Status == "failed") ExitCode = 1;
    }

    /// <summary>
    /// Exit code 1 is set even if a result had already finished the state, because Complete then
    /// returns without changes.
    /// </summary>
    public void Fail(string reason) {
      Complete("failed", reason, null, 1, DateTime.UtcNow);
      ExitCode = 1;
    }

    /// <summary>
    /// The exitCode field prefers the decided ExitCode, then the one the command reported, then
    /// null. logs is a count of log lines, not their text.
    /// </summary>
    public string ToJson() {
      var steps = new List<object>();
      foreach (var step in Steps) {
        var item = new Dictionary<string, object>();
        item["id"] = step.Id;
        item["label"] = step.Label;
        item["state"] = step.State.ToString().ToLowerInvariant();
        item["detail"] = step.Detail;
        item["elapsedMs"] = step.StartedAt.HasValue && step.EndedAt.HasValue ? (long)Math.Round((step.EndedAt.Value - step.StartedAt.Value).TotalMilliseconds) : (object)null;
        steps.Add(item);
      }
      var result = new Dictionary<string, object>();
      result["status"] = Status;
      result["reason"] = Reason;
      result["detail"] = Detail;
      result["exitCode"] = ExitCode >= 0 ? (object)ExitCode : (ResultExitCode.HasValue ? (object)ResultExitCode.Value : null);
      result["code"] = Code;
      result["explain"] = Explain;
      result["actions"] = Actions;
      var payload = new Dictionary<string, object>();
      payload["title"] = Title;
      payload["result"] = result;
      payload["steps"] = steps;
      payload["logs"] = Logs.Count;
      payload["ignored"] = Ignored;
      return Json.Write(payload);
    }

    /// <summary>
    /// Entering active from any other state restarts the timing, while a repeated active keeps the
    /// first start. A closing state that arrives with no earlier active sets start and end to the
    /// same time, so elapsedMs is 0. A null detail keeps the previous detail.
    /// </summary>
    static void SetStep(Step step, StepState state, string detail, DateTime at) {
      if (state == StepState.Active) {
        if (step.State != StepState.Active) { step.StartedAt = at; step.EndedAt = null; }
      } else {
        if (!step.StartedAt.HasValue) step.StartedAt = at;
        step.EndedAt = at;
      }
      step.State = state;
      if (detail != null) step.Detail = detail;
    }

    static bool TryState(string text, out StepState state) {
      switch (text) {
        case "active": state = StepState.Active; return true;
        case "done": state = StepState.Done; return true;
        case "warn": state = StepState.Warn; return true;
        case "failed": state = StepState.Failed; return true;
        case "skipped": state = StepState.Skipped; return true;
        default: state = StepState.Pending; return false;
      }
    }

    /// <summary>
    /// AssumeUniversal treats a time with no offset as UTC, and AdjustToUniversal converts one with
    /// an offset to UTC. Text that does not parse falls back to the current UTC time.
    /// </summary>
    static DateTime ParseTime(string text) {
      DateTime at;
      return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at) ? at : DateTime.UtcNow;
    }
  }
}

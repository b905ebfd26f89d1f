using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ORBTrader.Launcher
{
    // One run of the start command: node <script> start --mode <mode> [--observe] --events <file>,
    // in the install folder. EventLine hands on each JSON line the command appends to the events
    // file, OutputLine each line it prints, and Finished its exit code, last of all.
    internal sealed class LaunchSession
    {
        private readonly Setup setup;
        private readonly Decoder decoder = new UTF8Encoding(false).GetDecoder();
        private readonly StringBuilder pending = new StringBuilder();
        private long offset;

        public event Action<string> EventLine;
        public event Action<string> OutputLine;
        public event Action<int> Finished;

        public LaunchSession(Setup setup, Options options)
        {
            this.setup = setup;
            CommandLine = Quote(setup.Script) + " start --mode " + options.Mode
                + (options.Observe ? " --observe" : "") + " --events " + Quote(setup.EventsFile);
        }

        public string CommandLine { get; private set; }

        // The last line the command wrote to its error output.
        public string LastError { get; private set; }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo(setup.Node, CommandLine);
            info.WorkingDirectory = setup.Root;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = new UTF8Encoding(false);
            info.StandardErrorEncoding = new UTF8Encoding(false);
            Process process = new Process();
            process.StartInfo = info;
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { Output(e.Data, false); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { Output(e.Data, true); };
            try
            {
                process.Start();
            }
            catch (Win32Exception caught)
            {
                throw new LauncherException("Could not start " + setup.Node + ": " + caught.Message);
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Thread follow = new Thread(delegate()
            {
                while (!process.WaitForExit(150)) ReadEvents();
                process.WaitForExit();
                ReadEvents();
                if (pending.Length > 0) Event(pending.ToString());
                int code = process.ExitCode;
                process.Dispose();
                if (Finished != null) Finished(code);
            });
            follow.IsBackground = true;
            follow.Start();
        }

        private void Output(string line, bool error)
        {
            if (line == null) return;
            if (error && line.Trim().Length > 0) LastError = line;
            if (OutputLine != null) OutputLine(line);
        }

        private void Event(string line)
        {
            if (EventLine != null) EventLine(line);
        }

        // Reads what the command added to the events file since the last pass; the file
        // stays open for the command, so every kind of sharing is allowed.
        private void ReadEvents()
        {
            try
            {
                if (!File.Exists(setup.EventsFile)) return;
                using (FileStream stream = new FileStream(setup.EventsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    byte[] data = new byte[16384];
                    char[] chars = new char[16400];
                    int count;
                    while ((count = stream.Read(data, 0, data.Length)) > 0)
                    {
                        offset += count;
                        pending.Append(chars, 0, decoder.GetChars(data, 0, count, chars, 0));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            string all = pending.ToString();
            int start = 0;
            int newline;
            while ((newline = all.IndexOf('\n', start)) >= 0)
            {
                Event(all.Substring(start, newline - start));
                start = newline + 1;
            }
            pending.Remove(0, start);
        }

        // One argument as Windows splits a command line: quoted when it holds a space, a tab
        // or a quote, with the backslashes before a quote doubled.
        public static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
            StringBuilder quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                quoted.Append(c);
            }
            quoted.Append('\\', slashes * 2);
            return quoted.Append('"').ToString();
        }
    }
}

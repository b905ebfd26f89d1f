using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ORBTrader.Launcher
{
    // The tray host's own log, <data>\logs\host.log: a time-stamped line for each thing it
    // does. Any thread may write; writing never throws. Past 1 MB it moves to host.1.log.
    internal static class HostLog
    {
        const long Limit = 1024 * 1024;
        static readonly object gate = new object();
        static string folder;

        // Points the log at a data folder.
        public static void Open(string data)
        {
            lock (gate) folder = Path.Combine(data, "logs");
        }

        public static void Write(string line)
        {
            lock (gate)
            {
                if (folder == null) return;
                try
                {
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, "host.log");
                    FileInfo info = new FileInfo(file);
                    if (info.Exists && info.Length >= Limit)
                    {
                        string older = Path.Combine(folder, "host.1.log");
                        File.Delete(older);
                        File.Move(file, older);
                    }
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + "  " + line + "\r\n", new UTF8Encoding(false));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Writes FILE's lines through the log kept in FILE's folder (logs\host.log there) and
        // prints what host.log and host.1.log then hold.
        public static int Check(string file)
        {
            Open(Path.GetDirectoryName(Path.GetFullPath(file)));
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) Write(line);
            Dictionary<string, object> held = new Dictionary<string, object>();
            foreach (string name in new[] { "host.log", "host.1.log" })
            {
                string path = Path.Combine(folder, name);
                held[name] = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : null;
            }
            Program.WriteStream(Console.OpenStandardOutput(), ProductHost.Ascii(Json.Write(held)) + "\n");
            return 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ORBTrader.Launcher
{
    // When the tray ends a runner that went quiet, and what it does after a runner exits.
    internal static class RunnerWatch
    {
        public const int RelaunchExitCode = 75;
        const double FrozenSeconds = 60;
        const int FrozenPolls = 60;
        const int RestartLimit = 3;

        // Both, so a machine waking from sleep (a long gap, few polls) is not a freeze.
        public static bool Frozen(double quietSeconds, int quietPolls)
        {
            return quietSeconds >= FrozenSeconds && quietPolls >= FrozenPolls;
        }

        // "relaunch", "restart" or "stopped".
        public static string AfterExit(int code, int restartsInTenMinutes)
        {
            if (code == RelaunchExitCode) return "relaunch";
            return restartsInTenMinutes < RestartLimit ? "restart" : "stopped";
        }

        // FILE holds one case a line: "frozen SECONDS POLLS" or "exit CODE RESTARTS".
        public static int Check(string file)
        {
            List<object> decisions = new List<object>();
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Dictionary<string, object> decision = new Dictionary<string, object>();
                decision["case"] = line;
                double first;
                int second;
                if (parts.Length != 3 || (parts[0] != "frozen" && parts[0] != "exit")
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out first)
                    || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out second))
                    decision["error"] = "expected: frozen SECONDS POLLS, or exit CODE RESTARTS";
                else if (parts[0] == "frozen") decision["frozen"] = Frozen(first, second);
                else if (first != Math.Floor(first)) decision["error"] = "an exit code is a whole number";
                else decision["after"] = AfterExit((int)first, second);
                decisions.Add(decision);
            }
            Program.WriteStream(Console.OpenStandardOutput(), ProductHost.Ascii(Json.Write(decisions)) + "\n");
            return 0;
        }
    }
}

/*
 * Turns a runner state and two host flags into a plain description of the tray menu: its heading,
 * a hint about what to do next, and which items are shown or enabled. For applies a fixed
 * precedence in which quitting overrides everything, then whether the runner process is up, then
 * the state's own fields. It reads state even when the runner is down, so callers must pass a
 * non-null ProductState.
 */
namespace ORBTrader.Launcher
{
    // What the tray menu shows for a runner state: its heading, the next thing to do, and
    // which items are there and can be clicked.
    internal sealed class TrayItems
    {
        public string Label;
        public string Next;
        public bool OpenCockpit;
        public bool OpenSettings;
        public bool Login;
        public string StartStopText;
        public bool StartStop;
        public bool Restart;
        public bool RelaunchVisible;
        public bool UseInstalledVisible;
        public string UseInstalledText;
        public bool SetupVisible;
        public bool SendLogs;
        public bool Quit;

        public static TrayItems For(ProductState state, bool runnerUp, bool quitting)
        {
            TrayItems items = new TrayItems();
            // up is the condition most items need: a live runner while no quit is under way.
            bool up = runnerUp && !quitting;
            items.Label = quitting ? "Quitting" : !runnerUp ? "Not running" : Heading(state);
            // Only the first match is kept: a needed login outranks an unproven one, which
            // outranks a stopped runner. With the runner down and no quit under way the hint is a
            // restart; while quitting there is none.
            if (up && state.NeedsLogin) items.Next = "Next: log in to IBKR";
            else if (up && state.LoginUnproven) items.Next = "Next: check the IBKR login";
            else if (up && state.State == "stopped") items.Next = "Next: Start trading";
            else if (!runnerUp && !quitting) items.Next = "Next: Restart ORB Trader";

            items.OpenCockpit = up && state.CockpitUrl != null;
            items.OpenSettings = up && state.SettingsUrl != null;
            // Login does not need the runner to be up; it is withheld only while quitting and in
            // the starting, stopping and restarting states.
            items.Login = !quitting && !state.Busy;
            items.StartStopText = state.Running ? "Stop trading" : "Start trading";
            // Clickable while running (to stop) or in stopped or setup (to start); in setup the
            // text reads Start trading because Running is false.
            items.StartStop = up && (state.Running || state.State == "stopped" || state.State == "setup");
            items.Restart = up && state.Running;
            items.RelaunchVisible = !runnerUp && !quitting;
            // SwitchRunner's two cases: back to what Setup installed, or on to the update again.
            bool onInstalled = state.BootPinned || state.BootFallback;
            items.UseInstalledVisible = up && (state.RunningUpdate || onInstalled);
            // With BootFallback set the item shows and offers the update again; with RunningUpdate
            // alone it offers the installed version.
            items.UseInstalledText = onInstalled ? "Try the downloaded update again" : "Use the installed version";
            // This does not depend on runnerUp, so a SetupNeeded state shows the item even while
            // the runner is down.
            items.SetupVisible = !quitting && state.SetupNeeded;
            items.SendLogs = !quitting;
            items.Quit = !quitting;
            return items;
        }

        static string Heading(ProductState state)
        {
            switch (state.State)
            {
                case "setup": return state.NeedsLogin ? "Needs IBKR login" : "Setting up";
                case "stopped": return "Trading stopped";
                case "starting": return "Starting";
                case "running": return "Trading" + (state.Account == null ? "" : " (" + state.Account + ")");
                case "stopping": return "Stopping";
                case "restarting": return "Restarting";
                // Any other value, null included.
                default: return "Getting ready";
            }
        }
    }
}

/*
 * Defines the status values for launch steps and taskbar progress, with fixed integer values.
 */
namespace ORBTrader.Launcher
{
    internal enum StepState : int
    {
        Pending = 0, Active = 1, Done = 2, Warn = 3, Failed = 4, Skipped = 5
    }

    /// <summary>
    /// These values go straight to SetProgressState, so they must equal the native progress flag
    /// values.
    /// </summary>
    internal enum TaskbarState : int
    {
        NoProgress = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8
    }
}

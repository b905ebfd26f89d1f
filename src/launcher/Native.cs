/*
 * Wraps four user32 calls behind three helpers for the launcher's windows: bringing an already
 * running copy to the front, colouring a progress bar, and flashing the taskbar button. The return
 * values of the native calls are ignored, so a failure leaves the window as it was without
 * raising.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    // The user32 calls the launcher's windows make.
    internal static class Native
    {
        /// <summary>
        /// Values for SetProgressBarState, passed as the wParam of PBM_SETSTATE.
        /// </summary>
        public const int PBST_NORMAL = 1;
        public const int PBST_ERROR = 2;

        private const int PBM_SETSTATE = 0x0410;
        private const int SW_RESTORE = 9;
        /// <summary>
        /// FLASHW_ALL flashes both the caption and the taskbar button; FLASHW_TIMERNOFG keeps
        /// flashing until the window reaches the foreground.
        /// </summary>
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        /// <summary>
        /// Sequential layout matches the native FLASHWINFO, and cbSize must be set to its
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO info);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);

        // Brings the window of the copy that is already running to the front.
        public static void FocusOtherInstance()
        {
            Process current = Process.GetCurrentProcess();
            // Matches by process name, so any process with the same exe name counts. The first one
            // other than this process that has a main window is restored and focused, and the loop
            // stops there; nothing happens if none has a window.
            foreach (Process other in Process.GetProcessesByName(current.ProcessName))
            {
                if (other.Id == current.Id || other.MainWindowHandle == IntPtr.Zero) continue;
                // Restores first, so a minimised window comes back before it is asked to take the
                // foreground.
                ShowWindowAsync(other.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(other.MainWindowHandle);
                return;
            }
        }

        // Green or red: the colour of a progress bar (PBST_NORMAL, PBST_ERROR).
        public static void SetProgressBarState(ProgressBar bar, int state)
        {
            SendMessage(bar.Handle, PBM_SETSTATE, (IntPtr)state, IntPtr.Zero);
        }

        // Flashes the window's taskbar button until it comes to the front.
        public static void Flash(Form form)
        {
            FLASHWINFO info = new FLASHWINFO();
            info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
            info.hwnd = form.Handle;
            // uCount and dwTimeout stay 0: with TIMERNOFG the count is not used, and a 0 timeout
            // flashes at the cursor blink rate.
            info.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
            FlashWindowEx(ref info);
        }
    }
}

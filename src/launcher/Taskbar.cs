/*
 * Creates the shell's TaskbarList COM object on first use and hands each progress call to it. If
 * creation fails, that is remembered, and every later call does nothing. The asked flag and the
 * list field are static and shared by both setters.
 */
using System;
using System.Runtime.InteropServices;

namespace ORBTrader.Launcher
{
    // The launcher's progress on its taskbar button, through ITaskbarList3. Where
    // there is no taskbar to ask, it does nothing.
    internal static class Taskbar
    {
        private static readonly Guid TaskbarListClass = new Guid("56FDF344-FD6D-11d0-958A-006097C9A090");
        /// <summary>
        /// The IID is read from ITaskbarList3's own GUID.
        /// </summary>
        private static readonly Guid TaskbarListInterface = typeof(ITaskbarList3).GUID;
        private const uint CLSCTX_INPROC_SERVER = 1;

        private static ITaskbarList3 list;
        /// <summary>
        /// Set before creation is tried, so a failed CoCreateInstance is never retried and list
        /// stays null.
        /// </summary>
        private static bool asked;

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr instance);

        public static void SetState(IntPtr window, TaskbarState state)
        {
            ITaskbarList3 taskbar = List();
            if (taskbar != null) taskbar.SetProgressState(window, state);
        }

        public static void SetValue(IntPtr window, ulong done, ulong total)
        {
            ITaskbarList3 taskbar = List();
            if (taskbar != null) taskbar.SetProgressValue(window, done, total);
        }

        private static ITaskbarList3 List()
        {
            if (asked) return list;
            asked = true;
            Guid clsid = TaskbarListClass;
            Guid iid = TaskbarListInterface;
            IntPtr instance;
            // A negative HRESULT or a null pointer means there is no taskbar object to use.
            if (CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out instance) < 0 || instance == IntPtr.Zero) return null;
            try
            {
                // The runtime wrapper takes its own reference, so the raw pointer from
                // CoCreateInstance is released in finally whether or not HrInit succeeds.
                list = (ITaskbarList3)Marshal.GetObjectForIUnknown(instance);
                list.HrInit();
            }
            finally
            {
                Marshal.Release(instance);
            }
            return list;
        }
    }
}

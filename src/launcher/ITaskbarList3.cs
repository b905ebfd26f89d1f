/*
 * Declares a COM interop view of the Windows taskbar list interface, used to show progress on a
 * window's taskbar button. Its methods map to native vtable slots in declaration order, so their
 * order must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace ORBTrader.Launcher
{
    /// <summary>
    /// The Guid attribute gives the interface identifier that the COM runtime matches this type
    /// against. IUnknown-based means no IDispatch slots come before these methods.
    /// </summary>
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskbarList3
    {
        [PreserveSig] void HrInit();
        [PreserveSig] void AddTab(IntPtr hwnd);
        [PreserveSig] void DeleteTab(IntPtr hwnd);
        [PreserveSig] void ActivateTab(IntPtr hwnd);
        [PreserveSig] void SetActiveAlt(IntPtr hwnd);
        [PreserveSig] void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        /// <summary>
        /// PreserveSig stops the marshaler from turning a failing HRESULT into an exception on
        /// these calls.
        /// </summary>
        [PreserveSig] void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        [PreserveSig] void SetProgressState(IntPtr hwnd, TaskbarState state);
    }
}

using System;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    // A window no one sees, there to hear Windows end the session (WM_ENDSESSION), so the
    // tray can quit without asking.
    internal sealed class SessionWindow : NativeWindow
    {
        const int WM_ENDSESSION = 0x0016;

        public event Action Ending;

        public SessionWindow()
        {
            CreateHandle(new CreateParams { Caption = "ORB Trader session" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero && Ending != null) Ending();
            base.WndProc(ref m);
        }
    }
}

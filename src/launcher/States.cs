using System.CodeDom.Compiler;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using Microsoft.Win32;
using ORBTrader.Launcher;

namespace ORBTrader.Launcher
{
    internal enum StepState : int
    {
        Pending = 0, Active = 1, Done = 2, Warn = 3, Failed = 4, Skipped = 5
    }

    internal enum TaskbarState : int
    {
        NoProgress = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8
    }
}

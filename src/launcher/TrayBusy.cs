/*
 * Animates a tray NotifyIcon with a spinning arc while work is running and builds its tooltip
 * text. The constructor renders FrameCount frames from the idle icon once. While Busy is true, a
 * timer cycles through those frames, and setting Busy to false restores the idle icon. Check
 * replays a progress file through LaunchState, renders frames from a stock icon and writes a JSON
 * verdict to standard output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    internal sealed class TrayBusy : IDisposable
    {
        /// <summary>
        /// Eight frames at 45° apart make one full turn (8 × 45 = 360).
        /// </summary>
        public const int FrameCount = 8;
        /// <summary>
        /// NotifyIcon.Text rejects strings of 64 characters or more.
        /// </summary>
        private const int TipLimit = 63;

        private readonly NotifyIcon icon;
        private readonly Icon idle;
        private readonly Icon[] frames;
        private readonly Timer timer = new Timer();
        /// <summary>
        /// The frame index is kept across Busy toggles, so the animation resumes where it stopped.
        /// </summary>
        private int frame;
        private bool busy;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayBusy(NotifyIcon icon, Icon idle)
        {
            this.icon = icon;
            this.idle = idle;
            frames = Frames(idle);
            timer.Interval = 120;
            timer.Tick += delegate
            {
                // The index wraps, so frame 7 is followed by frame 0.
                frame = (frame + 1) % frames.Length;
                icon.Icon = frames[frame];
            };
        }

        public bool Busy
        {
            get { return busy; }
            set
            {
                // Repeated sets of the same value return here without restarting the timer or
                // swapping the icon.
                if (busy == value) { return; }
                busy = value;
                // The current frame is shown at once instead of after the first 120 ms tick.
                if (value) { icon.Icon = frames[frame]; timer.Start(); }
                else { timer.Stop(); icon.Icon = idle; }
            }
        }

        public static string Tip(string label, string step)
        {
            string raw = "ORB Trader — " + label +
                (string.IsNullOrEmpty(step) ? "" : ": " + step);
            // A label of "Starting" and a step of "Loading" give "ORB Trader — Starting: Loading".
            // Longer text is cut to 62 characters plus "…", exactly 63.
            return raw.Length <= TipLimit ? raw : raw.Substring(0, TipLimit - 1) + "…";
        }

        public static Icon[] Frames(Icon source)
        {
            Size small = SystemInformation.SmallIconSize;
            Icon[] result = new Icon[FrameCount];
            // At a 16×16 small-icon size, thickness is max(2, 2) = 2, and the arc rectangle is at
            // (1.5, 1.5) and 13×13. This keeps the whole stroke inside the bitmap.
            float thickness = Math.Max(2f, small.Width / 8f);
            RectangleF arc = new RectangleF(
                thickness / 2f + .5f, thickness / 2f + .5f,
                small.Width - thickness - 1f, small.Height - thickness - 1f);
            for (int i = 0; i < FrameCount; i++)
            {
                using (Bitmap bitmap = new Bitmap(small.Width, small.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (Pen backdrop = new Pen(Color.FromArgb(150, 0, 0, 0), thickness + 1.5f))
                    using (Pen spinner = new Pen(Color.White, thickness))
                    {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawIcon(source, new Rectangle(0, 0, small.Width, small.Height));
                        spinner.StartCap = spinner.EndCap = LineCap.Round;
                        // GDI+ angles run clockwise from the positive x-axis. Frame 0 starts at
                        // the top (-90°), frame 2 starts at the right (0°), and each frame sweeps
                        // 120°.
                        float start = i * 45f - 90f;
                        // The wider translucent black arc is drawn first, so the white arc has a
                        // dark outline on any icon.
                        graphics.DrawArc(backdrop, arc, start, 120f);
                        graphics.DrawArc(spinner, arc, start, 120f);
                    }
                    // Clone first: `GetHicon` hands back a handle owned by the GDI+ bitmap, so
                    // sharing one would dispose every cached frame the moment the bitmap goes.
                    IntPtr handle = bitmap.GetHicon();
                    using (Icon wrapped = Icon.FromHandle(handle))
                        result[i] = (Icon)wrapped.Clone();
                    // Icon.FromHandle does not own the HICON made by GetHicon, so the handle is
                    // released explicitly.
                    DestroyIcon(handle);
                }
            }
            return result;
        }

        // Replays a progress file and checks the model and every generated frame, without ever
        // binding a tray icon into the Explorer chain.
        public static int Check(string file)
        {
            LaunchState state = new LaunchState();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) { state.ApplyLine(line); }
            // An active step is looked up only while the launch has not finished.
            Step step = state.Finished ? null : state.ActiveStep();
            string active = step == null ? null : step.Label;
            HashSet<string> distinct = new HashSet<string>();
            Icon[] all = Frames(SystemIcons.Application);
            foreach (Icon generated in all)
            {
                // Each frame's pixels are written as ARGB hex text. Identical frames then collapse
                // in the set, so distinct reaches 8 only if every rotation differs.
                StringBuilder sb = new StringBuilder();
                using (Bitmap bitmap = generated.ToBitmap())
                    for (int y = 0; y < bitmap.Height; y++)
                        for (int x = 0; x < bitmap.Width; x++)
                            sb.Append(bitmap.GetPixel(x, y).ToArgb().ToString("x8"));
                distinct.Add(sb.ToString());
                generated.Dispose();
            }
            Dictionary<string, object> verdict = new Dictionary<string, object>();
            verdict["busy"] = !state.Finished;
            // A finished launch gives "Running" or "Did not start" depending on Succeeded.
            // Otherwise the label is "Starting", plus the active step's label.
            verdict["tip"] = Tip(state.Finished ? (state.Succeeded ? "Running" : "Did not start") : "Starting", active);
            verdict["frames"] = all.Length; verdict["distinct"] = distinct.Count;
            Program.WriteStream(Console.OpenStandardOutput(),
                ProductHost.Ascii(Json.Write(verdict)) + "\n");
            // The result is always 0; the verdict itself is carried in the printed JSON.
            return 0;
        }

        public void Dispose()
        {
            // The timer is stopped before the frames are disposed, so no Tick can assign a
            // disposed frame. The NotifyIcon and idle icon are left to the caller.
            timer.Stop();
            timer.Dispose();
            foreach (Icon f in frames) { f.Dispose(); }
        }
    }
}

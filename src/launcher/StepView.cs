/*
 * Owner-draws the launch checklist from the LaunchState it is given, without child controls.
 * OnPaint lays the rows out from the top at a fixed height and draws each step's mark, label,
 * elapsed time and detail line. The caller moves the spinner on by calling Tick, which advances a
 * frame counter shared with DrawMark and repaints only while some step is active. The control does
 * not size itself to the number of steps, so rows below its height are clipped.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ORBTrader.Launcher
{
    // The checklist: one row a step of State, with its mark, label, detail and how long it took.
    internal sealed class StepView : Control
    {
        /// <summary>
        /// Each row is 46 px tall: the label at y+2 and an 18 px detail line at y+21, with the
        /// first row at y 12.
        /// </summary>
        private const int RowHeight = 46;
        private static readonly Color Muted = Color.FromArgb(96, 96, 96);
        private static readonly Color Good = Color.FromArgb(15, 123, 15);
        private static readonly Color Caution = Color.FromArgb(157, 93, 0);
        private static readonly Color Bad = Color.FromArgb(196, 43, 28);
        private static readonly Color Idle = Color.FromArgb(190, 190, 190);
        private static readonly Color Busy = Color.FromArgb(0, 103, 192);

        /// <summary>
        /// Runs from 0 to 11, and each frame turns the spinner 30 degrees, so 12 ticks make one
        /// full turn.
        /// </summary>
        private int frame;

        public StepView()
        {
            // UserPaint with double buffering and AllPaintingInWmPaint keeps the spinner repaints
            // from flickering; ResizeRedraw repaints the whole control on resize, so the
            // right-aligned times follow the width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        public LaunchState State { get; set; }

        // Moves the active step's spinner on.
        public void Tick()
        {
            frame = (frame + 1) % 12;
            // The frame advances even with no active step, so the spinner may pick up at any angle
            // once one starts.
            if (State != null && State.ActiveStep() != null) Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (State == null) return;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Both fonts derive from the control's Font and are disposed after each paint.
            using (Font bold = new Font(Font, FontStyle.Bold))
            using (Font small = new Font(Font.FontFamily, Font.Size - 0.5F))
            {
                int y = 12;
                foreach (Step step in State.Steps)
                {
                    DrawMark(graphics, step.State, new Rectangle(22, y + 3, 16, 16));
                    // Pending and skipped steps are greyed out; the active step is also drawn in
                    // bold.
                    Color text = step.State == StepState.Pending || step.State == StepState.Skipped ? Muted : ForeColor;
                    TextRenderer.DrawText(graphics, step.Label, step.State == StepState.Active ? bold : Font, new Point(50, y + 2), text);
                    string elapsed = Elapsed(step);
                    if (elapsed != null)
                        TextRenderer.DrawText(graphics, elapsed, small, new Rectangle(Width - 110, y + 2, 90, 20), Muted, TextFormatFlags.Right);
                    if (step.Detail != null)
                        TextRenderer.DrawText(graphics, step.Detail, small, new Rectangle(50, y + 21, Width - 70, 18), step.State == StepState.Failed ? Bad : Muted, TextFormatFlags.EndEllipsis);
                    y += RowHeight;
                }
            }
        }

        private void DrawMark(Graphics graphics, StepState state, Rectangle box)
        {
            switch (state)
            {
                case StepState.Active:
                    using (Pen pen = new Pen(Busy, 2.5F))
                        graphics.DrawArc(pen, box, frame * 30, 270);
                    break;
                case StepState.Done:
                    using (Brush brush = new SolidBrush(Good))
                    using (Pen pen = new Pen(Color.White, 2F))
                    {
                        graphics.FillEllipse(brush, box);
                        // Three points trace the check mark inside the 16 px box.
                        graphics.DrawLines(pen, new[] { new Point(box.X + 4, box.Y + 8), new Point(box.X + 7, box.Y + 11), new Point(box.X + 12, box.Y + 5) });
                    }
                    break;
                case StepState.Warn:
                    using (Brush brush = new SolidBrush(Caution))
                    using (Pen pen = new Pen(Color.White, 2F))
                    {
                        graphics.FillEllipse(brush, box);
                        // Two strokes make an exclamation mark: a bar from y+3 to y+9 and a dot
                        // from y+11 to y+13.
                        graphics.DrawLine(pen, box.X + 8, box.Y + 3, box.X + 8, box.Y + 9);
                        graphics.DrawLine(pen, box.X + 8, box.Y + 11, box.X + 8, box.Y + 13);
                    }
                    break;
                case StepState.Failed:
                    using (Brush brush = new SolidBrush(Bad))
                    using (Pen pen = new Pen(Color.White, 2F))
                    {
                        graphics.FillEllipse(brush, box);
                        graphics.DrawLine(pen, box.X + 5, box.Y + 5, box.X + 11, box.Y + 11);
                        graphics.DrawLine(pen, box.X + 11, box.Y + 5, box.X + 5, box.Y + 11);
                    }
                    break;
                case StepState.Skipped:
                    using (Pen pen = new Pen(Idle, 2F))
                        graphics.DrawLine(pen, box.X + 3, box.Y + 8, box.X + 13, box.Y + 8);
                    break;
                // Pending steps and any other state get a thin grey ring.
                default:
                    using (Pen pen = new Pen(Idle, 1.5F))
                        graphics.DrawEllipse(pen, box);
                    break;
            }
        }

        // Seconds the step took, or has taken so far while it is active.
        private static string Elapsed(Step step)
        {
            if (!step.StartedAt.HasValue) return null;
            // An ended step uses EndedAt, an active one counts up to now, and a started step that
            // is neither shows 0. The time is measured against UtcNow, so StartedAt must be in
            // UTC.
            DateTime end = step.EndedAt ?? (step.State == StepState.Active ? DateTime.UtcNow : step.StartedAt.Value);
            // Clamped at 0, so a clock that steps back never shows a negative time.
            double seconds = Math.Max(0, (end - step.StartedAt.Value).TotalSeconds);
            // One decimal under 10 s and whole seconds from there on: 3.46 shows 3.5 s and 12.6
            // shows 13 s.
            return seconds.ToString(seconds < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " s";
        }
    }
}

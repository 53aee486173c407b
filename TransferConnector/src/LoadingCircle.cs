/*
 * Draws a ring of rounded line spokes and animates it with a Windows Forms timer, whose ticks run
 * on the UI thread. Each tick moves _progress on by one spoke, wrapping at the spoke count, and
 * asks for a repaint. OnPaint then sets each spoke's alpha from how far it trails _progress.
 * Active starts and stops the timer, and StylePreset overwrites the four size settings at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TransferConnector.Controls
{
    /// <summary>
    /// Spinner shown while a folder loads: NumberSpoke spokes between the inner and outer radius,
    /// the brightest one moving on every RotationSpeed milliseconds while Active.
    /// </summary>
    public class LoadingCircle : Control
    {
        public enum StylePresets
        {
            MacOSX
        }

        private readonly Timer _timer = new Timer();
        private int _progress;
        private StylePresets _stylePreset;

        public Color Color { get; set; } = Color.DarkGray;
        public int InnerCircleRadius { get; set; } = 8;
        public int OuterCircleRadius { get; set; } = 10;
        public int NumberSpoke { get; set; } = 10;
        public int SpokeThickness { get; set; } = 4;

        public LoadingCircle()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            _timer.Interval = 100;
            _timer.Tick += (sender, e) =>
            {
                // Math.Max keeps the modulo off zero when NumberSpoke is 0 or below; with 10
                // spokes _progress runs 0 to 9, then back to 0.
                _progress = (_progress + 1) % Math.Max(NumberSpoke, 1);
                Invalidate();
            };
        }

        public bool Active
        {
            get { return _timer.Enabled; }
            // Repaints at once so the switch between the fading and the flat dimmed look shows
            // even while the timer is stopped.
            set { _timer.Enabled = value; Invalidate(); }
        }

        public int RotationSpeed
        {
            get { return _timer.Interval; }
            // Clamped to 1 because the timer does not accept an interval below 1.
            set { _timer.Interval = Math.Max(value, 1); }
        }

        public StylePresets StylePreset
        {
            get { return _stylePreset; }
            set
            {
                _stylePreset = value;
                // The preset overwrites any earlier spoke settings; changing those settings later
                // leaves StylePreset as it was.
                if (value == StylePresets.MacOSX)
                {
                    NumberSpoke = 12;
                    SpokeThickness = 2;
                    InnerCircleRadius = 5;
                    OuterCircleRadius = 11;
                }
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no spokes, the modulo and the angle below would divide by zero.
            if (NumberSpoke <= 0)
                return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var center = new PointF(Width / 2f, Height / 2f);
            for (int i = 0; i < NumberSpoke; i++)
            {
                // Spokes fade behind the brightest one, in the direction of the rotation.
                int age = (_progress - i + NumberSpoke) % NumberSpoke;
                // With 10 spokes, age 0 gives 255 and age 9 gives 255 - 9*200/10 = 75 in integer
                // math; while inactive every spoke is 80.
                int alpha = Active ? 255 - age * 200 / NumberSpoke : 80;
                // Spoke 0 points right, and later spokes go clockwise because screen y grows
                // downward.
                double angle = 2 * Math.PI * i / NumberSpoke;
                using (var pen = new Pen(Color.FromArgb(alpha, Color), SpokeThickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    e.Graphics.DrawLine(pen,
                        center.X + (float)(InnerCircleRadius * Math.Cos(angle)), center.Y + (float)(InnerCircleRadius * Math.Sin(angle)),
                        center.X + (float)(OuterCircleRadius * Math.Cos(angle)), center.Y + (float)(OuterCircleRadius * Math.Sin(angle)));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RemoteConnections.Foundation;

namespace RemoteConnections.Direct {
    /// <summary>
    /// An indeterminate progress spinner: a 270° accent arc over a faint full-circle
    /// track, rotating while — and only while — it is shown.
    /// </summary>
    /// <remarks>
    /// The angle animation stops with visibility: a spinner left animating off-screen is
    /// invisible work.
    /// </remarks>
    internal sealed class Spinner : System.Windows.FrameworkElement {
        private const double Thickness = 2;
        private readonly RotateTransform rotation;
        private readonly Pen arc;
        private readonly Pen track;

        public Spinner(double size = 16) {
            rotation = new RotateTransform();
            Width = Height = size;
            // The accent brush is copied at its current value so the pen can be frozen.
            arc = new Pen(Ui.AccentBrush.CloneCurrentValue(), Thickness) {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            arc.Freeze();
            track = new Pen(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), Thickness);
            track.Freeze();
            RenderTransform = rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
            // Spin iff visible, so the animation follows every show/hide path there is —
            // including the host window closing.
            IsVisibleChanged += (_, _) => rotation.BeginAnimation(RotateTransform.AngleProperty,
                IsVisible
                    ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) {
                        RepeatBehavior = RepeatBehavior.Forever
                    }
                    : null);
        }

        /// <summary>
        /// 270 degrees, with one quarter left out. Full circles spin without anyone seeing
        /// rotation: the missing quarter is what makes "this is turning" legible at 16 px.
        /// </summary>
        protected override void OnRender(DrawingContext context) {
            // One pixel in from the edge so the 2 px stroke is not clipped; a 16 px spinner gets r
            // = 7.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - 1;
            if (r <= 0) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            context.DrawEllipse(null, track, center, r, r);
            var geometry = new StreamGeometry();
            using (StreamGeometryContext gc = geometry.Open()) {
                // Starts at twelve o'clock and sweeps clockwise to nine o'clock, the large-arc
                // flag giving 270 degrees rather than 90.
                gc.BeginFigure(new Point(center.X, center.Y - r), false, false);
                gc.ArcTo(new Point(center.X - r, center.Y), new Size(r, r),
                    0, true, SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            context.DrawGeometry(null, arc, geometry);
        }
    }
}

/*
 * Draws a device's last 60 traffic samples as two smoothed lines, download and upload, over a grid
 * with a peak-scale label. It repaints whenever the bound device raises TrafficChanged or the
 * theme changes. Both subscriptions are attached while the control is loaded, dropped on unload,
 * and moved when Device is reassigned.
 */
using System.Windows;
using System.Windows.Media;

namespace MiRouter.App;

/// <summary>
/// A null Down or Up marks a missing sample and breaks that line into separate segments.
/// </summary>
public sealed record TrafficPoint(DateTimeOffset Utc, double? Down, double? Up);

public sealed class TrafficScope : FrameworkElement
{
    public static readonly DependencyProperty DeviceProperty = DependencyProperty.Register(
        nameof(Device), typeof(DeviceViewModel), typeof(TrafficScope),
        new FrameworkPropertyMetadata(null, Changed));

    public DeviceViewModel? Device { get => (DeviceViewModel?)GetValue(DeviceProperty); set => SetValue(DeviceProperty, value); }

    /// <summary>
    /// Moves the repaint handler from the previous device to the new one so a replaced device no
    /// longer triggers redraws.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var scope = (TrafficScope)d;
        if (e.OldValue is DeviceViewModel old) old.TrafficChanged -= scope.Refresh;
        if (e.NewValue is DeviceViewModel current) current.TrafficChanged += scope.Refresh;
        scope.InvalidateVisual();
    }

    public TrafficScope()
    {
        SnapsToDevicePixels = true;
        Loaded += (_, _) => ThemeManager.Changed += Refresh;
        Unloaded += (_, _) => ThemeManager.Changed -= Refresh;
        Unloaded += (_, _) => { if (Device != null) Device.TrafficChanged -= Refresh; };
        // Removing before adding keeps one subscription even though setting Device may already
        // have subscribed.
        Loaded += (_, _) => { if (Device != null) { Device.TrafficChanged -= Refresh; Device.TrafficChanged += Refresh; } };
    }
    private void Refresh() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 10 pixels in either direction, nothing is drawn.
        if (w < 10 || h < 10) return;
        dc.DrawRoundedRectangle(new SolidColorBrush(ThemeManager.ColorFor("WindowBackground", Color.FromRgb(21, 16, 42))),
            null, new Rect(0, 0, w, h), 12, 12);
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(75, 98, 76, 132)), 0.6);
        for (double x = 0; x < w; x += 30) dc.DrawLine(grid, new Point(x, 0), new Point(x, h));
        for (double y = 0; y < h; y += 25) dc.DrawLine(grid, new Point(0, y), new Point(w, y));
        var data = Device?.TrafficHistory.TakeLast(60).ToArray() ?? [];
        // The scale is 15% above the largest sample, with nulls counted as 0, and never below
        // 0.001 so the divisions in Draw stay finite. For example, a 10 Mbps peak gives 11.5, and
        // empty data gives 0.001.
        double max = Math.Max(0.001, data.SelectMany(p => new[] { p.Down.GetValueOrDefault(), p.Up.GetValueOrDefault() }).DefaultIfEmpty().Max() * 1.15);
        Draw(dc, data, w, h, max, true, ThemeManager.ColorFor("Accent", Color.FromRgb(56, 221, 232)));
        Draw(dc, data, w, h, max, false, ThemeManager.ColorFor("NeonPink", Color.FromRgb(255, 75, 155)));
        // Values are treated as Mbps. A max of 0.575 is shown as "575 kbps".
        var label = new FormattedText(max >= 1 ? $"{max:0.#} Mbps" : $"{max * 1000:0.#} kbps", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, new SolidColorBrush(Color.FromRgb(197, 181, 216)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(label, new Point(8, 6));
    }

    private static void Draw(DrawingContext dc, TrafficPoint[] data, double w, double h, double max, bool down, Color color)
    {
        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            Point? previous = null;
            for (var i = 0; i < data.Length; i++)
            {
                var value = down ? data[i].Down : data[i].Up;
                if (value == null) { previous = null; continue; }
                // Points sit in 60 right-aligned slots, so the newest is always at x = w-8, and 10
                // samples start at slot 50. Y maps 0 to h-8 and max to 19, leaving room for the
                // label.
                var point = new Point(8 + (w - 16) * (60 - data.Length + i) / 59.0, h - 8 - (h - 27) * value.Value / max);
                // The first point, or the first after a gap, starts a new open, unfilled figure.
                if (previous is not { } p) c.BeginFigure(point, false, false);
                else
                {
                    // Control points one third of the way along, at each end's own height, give
                    // flat tangents and a smooth curve.
                    var controlOffset = (point.X - p.X) / 3;
                    c.BezierTo(new Point(p.X + controlOffset, p.Y), new Point(point.X - controlOffset, point.Y), point, true, false);
                }
                previous = point;
            }
        }
        geometry.Freeze();
        // A wide, faint pen drawn first under the thin line produces a glow.
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(35, color.R, color.G, color.B)), 4), geometry);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(color), 1.8), geometry);
    }
}

/*
 * Draws an interactive overlay: a fixed field of 70 stars that lean toward the cursor, a lens-like
 * grid bending around it, a fading pointer trail under the "Cometa Halley" theme, and short
 * star-shaped bursts. Mouse handlers are hooked on the host window in Attach and removed in
 * Detach. CompositionTarget.Rendering drives Frame, which drops expired bursts and trail points
 * and redraws while any remain. All timing uses one Stopwatch in seconds. The "Los Santos" theme
 * hides the stars and allows bursts only from button clicks.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MiRouter.App;

public sealed class SpaceInteraction : FrameworkElement
{
    private Window? _window;
    private Point? _pointer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Bursts (at most 10) and trail points (at most 16) hold a position and the clock time they
    /// were added; when full, the oldest is dropped.
    /// </summary>
    private readonly List<(Point Point, double At)> _bursts = [];
    private readonly List<(Point Point, double At)> _trail = [];
    /// <summary>
    /// Star positions are fractions of the size from modular arithmetic, so the layout is the same
    /// every run and scales on resize; e.g. i = 1 gives (156/997, 294/991).
    /// </summary>
    private readonly Point[] _stars = Enumerable.Range(0, 70).Select(i => new Point((i * 137 + 19) % 997 / 997.0, (i * 223 + 71) % 991 / 991.0)).ToArray();
    public SpaceInteraction()
    {
        IsHitTestVisible = false;
        Loaded += Attach;
        Unloaded += Detach;
    }
    private void Attach(object s, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window == null) return;
        _window.PreviewMouseMove += Move;
        _window.MouseLeave += Leave;
        // The overlay takes no clicks itself, so they are watched on the window; the preview event
        // still arrives when a button handles the click.
        _window.PreviewMouseLeftButtonDown += Click;
        // Frame then runs on every rendered frame until Detach unhooks it.
        CompositionTarget.Rendering += Frame;
        ThemeManager.Changed += Refresh;
        InvalidateVisual();
    }
    private void Detach(object s, RoutedEventArgs e)
    {
        if (_window != null) { _window.PreviewMouseMove -= Move; _window.MouseLeave -= Leave; _window.PreviewMouseLeftButtonDown -= Click; }
        _window = null; CompositionTarget.Rendering -= Frame; ThemeManager.Changed -= Refresh;
        _bursts.Clear(); _trail.Clear();
    }
    private void Refresh() => InvalidateVisual();
    private void Move(object s, System.Windows.Input.MouseEventArgs e)
    {
        _pointer = e.GetPosition(this);
        // Trail points are recorded only under the Cometa Halley theme.
        if (ThemeManager.Current == "Cometa Halley") { if (_trail.Count >= 16) _trail.RemoveAt(0); _trail.Add((_pointer.Value, _clock.Elapsed.TotalSeconds)); }
        InvalidateVisual();
    }
    private void Leave(object s, System.Windows.Input.MouseEventArgs e) { _pointer = null; InvalidateVisual(); }
    private void Click(object s, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element, through the visual tree and through the logical tree
        // for non-visual elements, so a click anywhere inside a button gives a burst.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null; source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            if (source is ButtonBase) { ShowBurst(e.GetPosition(this)); return; }
        if (ThemeManager.Current == "Los Santos") return;
        // Other clicks burst only within 12 px of a star's unshifted position; the cursor
        // displacement drawn in OnRender is ignored here.
        Point p = e.GetPosition(this); if (_stars.Any(star => (new Point(star.X * ActualWidth, star.Y * ActualHeight) - p).Length <= 12)) ShowBurst(p);
    }
    /// <summary>
    /// Sets the pointer, and optionally a burst, without a real mouse event.
    /// </summary>
    public void PreviewAt(Point point, bool burst) { _pointer = point; if (burst) ShowBurst(point); InvalidateVisual(); }
    private void ShowBurst(Point p) { if (_bursts.Count >= 10) _bursts.RemoveAt(0); _bursts.Add((p, _clock.Elapsed.TotalSeconds)); InvalidateVisual(); }
    private void Frame(object? sender, EventArgs e)
    {
        // Nothing is pruned or redrawn when no animation is running, so idle frames cost almost
        // nothing.
        if (_bursts.Count == 0 && _trail.Count == 0) return;
        // Bursts live 0.65 s and trail points 0.45 s, the same spans their fades use in OnRender.
        _bursts.RemoveAll(b => _clock.Elapsed.TotalSeconds - b.At > .65);
        _trail.RemoveAll(b => _clock.Elapsed.TotalSeconds - b.At > .45);
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 1 || h < 1) return;
        var accent = ThemeManager.ColorFor("Accent", Colors.Cyan);
        var pink = ThemeManager.ColorFor("NeonPink", Colors.Magenta);
        // Interactive starfield: a star near the cursor gains a very small depth-like
        // displacement; only nearby stars react.
        if (ThemeManager.Current != "Los Santos")
        {
            for (int i = 0; i < _stars.Length; i++)
            {
                Point p = new(_stars[i].X * w, _stars[i].Y * h);
                double size = i % 7 == 0 ? 1.4 : .7;
                if (_pointer is Point cursor)
                {
                    Vector delta = p - cursor;
                    double d = delta.Length;
                    // Stars within 135 px move toward the cursor by up to 22% of their offset: one
                    // 67.5 px away moves 0.22 × 0.5 = 11% closer. Stars within 4 px stay put.
                    if (d < 135 && d > 4) p -= delta * (.22 * (1 - d / 135));
                }
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(i % 7 == 0 ? 120 : 55), accent.R, accent.G, accent.B)), null, p, size, size);
            }
        }
        // Halley motion trail.
        if (ThemeManager.Current == "Cometa Halley")
            foreach (var item in _trail)
            {
                // a is 1 for a new point and 0 after 0.45 s; it scales alpha up to 80 and radius
                // from 1 to 3.
                double a = 1 - Math.Clamp((_clock.Elapsed.TotalSeconds - item.At) / .45, 0, 1);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(80 * a), accent.R, accent.G, accent.B)), null, item.Point, 1 + a * 2, 1 + a * 2);
            }
        // Gravity/refraction field around the cursor and a soft burst on actions.
        if (_pointer is Point pp)
        {
            // Keeps the lens lines and halo inside the control; the Pop below removes the clip.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            var lens = new Pen(new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B)), .7);
            for (int row = -3; row <= 3; row++)
            {
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                    for (int step = 0; step <= 28; step++)
                    {
                        double x = pp.X - 130 + step * (260.0 / 28);
                        double y = pp.Y + row * 23;
                        Vector delta = new(x - pp.X, y - pp.Y); double d = delta.Length;
                        if (d < 130 && d > 2)
                        {
                            // Points within 130 px are pulled toward the cursor by up to 18 px,
                            // less further out: at 65 px the pull is 9 px. Points within 2 px stay
                            // put, so the distance used as divisor is never near zero.
                            double pull = 18 * (1 - d / 130);
                            x -= delta.X / d * pull; y -= delta.Y / d * pull;
                        }
                        Point point = new(x, y);
                        if (step == 0) ctx.BeginFigure(point, false, false); else ctx.LineTo(point, true, false);
                    }
                dc.DrawGeometry(null, lens, geometry);
            }
            var halo = new RadialGradientBrush();
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(48, pink.R, pink.G, pink.B), .12));
            halo.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            dc.DrawEllipse(halo, null, pp, 36, 36);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(85, 3, 4, 12)), new Pen(new SolidColorBrush(Color.FromArgb(90, accent.R, accent.G, accent.B)), .7), pp, 7, 7);
            dc.Pop();
        }
        foreach (var burst in _bursts)
        {
            // a runs from 0 to 1 over 0.65 s: seven small crosses spread from 10 to 37 px out,
            // fade from alpha 210 to 0 and shrink their arms from 3.1 to 0.3 px.
            double a = Math.Clamp((_clock.Elapsed.TotalSeconds - burst.At) / .65, 0, 1);
            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(210 * (1 - a)), pink.R, pink.G, pink.B)), 1);
            for (int j = 0; j < 7; j++)
            {
                double angle = j * Math.PI * 2 / 7 + .3;
                Point p = burst.Point + new Vector(Math.Cos(angle), Math.Sin(angle)) * (10 + a * 27);
                double arm = (1 - a) * 2.8 + .3;
                dc.DrawLine(pen, p - new Vector(arm, 0), p + new Vector(arm, 0));
                dc.DrawLine(pen, p - new Vector(0, arm), p + new Vector(0, arm));
            }
        }
    }
}

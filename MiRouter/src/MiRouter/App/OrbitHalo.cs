/*
 * Draws a decorative halo of two dotted ellipses and a short fading pink trail, turned by the
 * mouse's horizontal position. It hooks the window's PreviewMouseMove on Loaded, unhooks it on
 * Unloaded and redraws on each move; colours are read from ThemeManager at every render.
 */
using System.Windows;
using System.Windows.Media;

namespace MiRouter.App;

public sealed class OrbitHalo : FrameworkElement
{
    private Window? _window;
    private double _angle;
    public OrbitHalo()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => { _window = Window.GetWindow(this); if (_window != null) _window.PreviewMouseMove += Move; };
        Unloaded += (_, _) => { if (_window != null) _window.PreviewMouseMove -= Move; _window = null; };
    }
    private void Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Maps pointer X across the control to an angle: X = 0 gives (0 − 0.5) × 0.4 = −0.2 rad,
        // the centre 0, the right edge +0.2; positions outside the control go past that range. The
        // width is floored at 1 so a zero width cannot divide by zero.
        _angle = ((e.GetPosition(this).X / Math.Max(1, ActualWidth)) - 0.5) * 0.4;
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 1 || h < 1) return;
        Point center = new(w / 2, h / 2);
        var accent = ThemeManager.ColorFor("Accent", Colors.Cyan);
        var pink = ThemeManager.ColorFor("NeonPink", Colors.Magenta);
        for (int ring = 0; ring < 2; ring++)
        {
            // Outer ring radii are 43% of width and 32% of height, inner ring 37.5% and 40%, so
            // the inner one is narrower but taller.
            double rx = w * (0.43 - ring * 0.055), ry = h * (0.32 + ring * .08);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(45, accent.R, accent.G, accent.B)), 0.7), center, rx, ry);
            for (int i = 0; i < 18; i++)
            {
                // 18 evenly spaced dots; the inner ring turns the opposite way at 0.6 of the outer
                // ring's angle, and every sixth dot is larger and brighter.
                double a = i * Math.PI * 2 / 18 + (ring == 0 ? _angle : -_angle * .6);
                Point p = center + new Vector(Math.Cos(a) * rx, Math.Sin(a) * ry);
                double size = i % 6 == 0 ? 1.7 : .7;
                var brush = new SolidColorBrush(Color.FromArgb((byte)(i % 6 == 0 ? 215 : 95), accent.R, accent.G, accent.B));
                dc.DrawEllipse(brush, null, p, size, size);
            }
        }
        // Short trail only.
        for (int t = 12; t >= 0; t--)
        {
            // Head at 1.5 × the angle with 12 dots trailing 0.035 rad apart; alpha falls from 220
            // to 40 and radius from 2.8 to 0.64 as t goes to 12, and the head is drawn last so it
            // sits on top.
            double a = _angle * 1.5 - t * .035;
            Point p = center + new Vector(Math.Cos(a) * w * .43, Math.Sin(a) * h * .32);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(220 - t * 15), pink.R, pink.G, pink.B)), null, p, Math.Max(.4, 2.8 - t * .18), Math.Max(.4, 2.8 - t * .18));
        }
    }
}

/*
 * Draws the radar disc: a shaded ring with cross axes, 60 tick marks, a forward beam and the
 * player pointer. It then places one marker per tracked point around the rim by its bearing, each
 * with a name label. Refresh swaps in new points and a label function and asks WPF to redraw;
 * OnRender does all the drawing with shared frozen brushes and pens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Navigator.Core;
namespace Navigator;
internal sealed class Scope : System.Windows.FrameworkElement
{
    // field order: the static constructor runs top to bottom
    static readonly Typeface Font = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Brushes are frozen so the static instances can be shared and never change.
    /// </summary>
    static SolidColorBrush ColorOf(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    static readonly Brush Mint = ColorOf("#9FF6DD"), Muted = ColorOf("#C5DDE1"), Night = ColorOf("#E4102A34");
    static readonly Pen Ring = new(ColorOf("#566999A4"), .9), Edge = new(ColorOf("#9873B7BC"), 1), Axis = new(ColorOf("#4864A4A9"), .8);
    static readonly Geometry Pointer = Geometry.Parse("M0,-12 L9,10 L0,6 L-9,10 Z"), Sector = Geometry.Parse("M0,0 L-46,-77 A89,89 0 0 1 46,-77 Z");
    static readonly Brush Beam = new LinearGradientBrush(Color.FromArgb(7, 125, 237, 213), Color.FromArgb(95, 125, 237, 213), 90);
    static readonly Brush Lake = new RadialGradientBrush(Color.FromArgb(35, 63, 138, 146), Color.FromArgb(85, 1, 20, 30));
    static readonly Dictionary<string, SolidColorBrush> Palette = Hud.Colors.ToDictionary(k => k.Key, k => ColorOf(k.Value));
    List<Track> points = [];
    Func<Track, string> label = _ => "";
    public void Refresh(List<Track> values, Func<Track, string> names) { points = values; label = names; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Angle 0 points up and positive angles turn clockwise, because screen y grows downward.
        // At(π/2, 68) lands 68 pixels right of center.
        Point At(double a, double radius) => new(center.X + Math.Sin(a) * radius, center.Y - Math.Cos(a) * radius);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FormattedText Text(string text, Brush brush, double size) =>
            new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, size, brush, dpi);
        dc.DrawEllipse(Lake, Edge, center, 90, 90);
        dc.DrawLine(Axis, At(0, 89), At(Math.PI, 89)); dc.DrawLine(Axis, At(Math.PI / 2, 89), At(-Math.PI / 2, 89));
        // Sixty ticks, one every 6 degrees. Every fifth tick is longer, reaching from 79 instead
        // of 83 out to 86.
        for (int i = 0; i < 60; i++) { double a = i * Math.PI / 30; dc.DrawLine(i % 5 == 0 ? Edge : Ring, At(a, 86), At(a, i % 5 == 0 ? 79 : 83)); }
        foreach (int r in new[] { 30, 60 }) dc.DrawEllipse(null, Ring, center, r, r);
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.DrawGeometry(Beam, null, Sector);
        dc.DrawGeometry(Mint, new Pen(Night, 1), Pointer);
        dc.Pop();
        dc.DrawText(Text("L", Muted, 11), new Point(center.X - 109, center.Y - 8));
        dc.DrawText(Text("R", Muted, 11), new Point(center.X + 102, center.Y - 8));
        var placed = new List<Rect>();
        // Youngest points are drawn first, so their labels claim the free spots before older ones.
        foreach (var p in points.OrderBy(p => p.Age))
        {
            var pos = At(p.Degrees * Math.PI / 180, 68);
            // Points with Age up to 400 are drawn filled with a halo; older ones show only a
            // colored outline.
            var brush = Palette[p.Color]; bool bright = p.Age <= 400;
            if (bright) { dc.PushOpacity(.17); dc.DrawEllipse(brush, null, pos, 12, 12); dc.Pop(); }
            if (p.Color == "quest")
            {
                dc.PushTransform(new RotateTransform(45, pos.X, pos.Y));
                dc.DrawRectangle(brush, new Pen(Night, 1), new Rect(pos.X - 6, pos.Y - 6, 12, 12));
                dc.Pop();
                dc.DrawText(Text("!", Night, 10), new Point(pos.X - 1.7, pos.Y - 7));
            }
            else dc.DrawEllipse(bright ? brush : Night, new Pen(bright ? Night : brush, 1.8), pos, 5.5, 5.5);
            var set = Text(label(p), bright ? Brushes.White : Muted, 11);
            // Labels are cut to one line with an ellipsis and are never narrower than 80.
            set.MaxTextWidth = Math.Max(80, ActualWidth - 19); set.MaxLineCount = 1; set.Trimming = TextTrimming.CharacterEllipsis;
            // The label is centered over the marker and clamped to stay inside the control.
            double left = Math.Clamp(pos.X - set.Width / 2 - 5, 1, ActualWidth - set.Width - 12);
            var box = new Rect(left, pos.Y - 28, set.Width + 10, 17);
            // Tries above, below, then further above and further below. The first box that
            // overlaps no earlier label wins; if all overlap, the last offset tried is kept.
            foreach (int vertical in new[] { -28, 10, -47, 29 })
            {
                box.Y = Math.Clamp(pos.Y + vertical, 0, ActualHeight - 18);
                if (!placed.Any(r => r.IntersectsWith(box))) break;
            }
            placed.Add(box);
            dc.DrawRoundedRectangle(Night, null, box, 5, 5); dc.DrawText(set, new Point(box.X + 5, box.Y + 1));
        }
    }
}

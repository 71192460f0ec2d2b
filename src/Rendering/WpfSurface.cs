/*
 * Implements the IDrawSurface calls on a WPF DrawingContext, with every coordinate, size and
 * thickness given in millimetres. Colors arrive as strings and become frozen brushes from a static
 * cache shared by all surfaces. Text goes through TextLayout.Arrange, which measures lines with
 * the same FormattedText construction used for drawing, so measured and drawn widths agree.
 * Rotation and text clipping push onto the context's stack and need matching Pop calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BarcodeLabelMaker.Models;

namespace BarcodeLabelMaker.Rendering;

/// <summary>
/// The single editor rendering path.
/// Everything is drawn in mm coordinates onto the DrawingContext, which is told
/// how many pixels fit in a millimetre so glyphs are laid out at physical size.
/// </summary>
public sealed class WpfSurface : IDrawSurface
{
    /// <summary>
    /// Keyed by the exact color string, so spellings that mean the same color get separate entries;
    /// unparseable strings are cached as black.
    /// </summary>
    private static readonly Dictionary<string, Brush> BrushCache = new();

    private readonly DrawingContext _dc;
    private readonly double _pixelsPerMm;

    public WpfSurface(DrawingContext dc, double pixelsPerMm)
    {
        _dc = dc;
        _pixelsPerMm = pixelsPerMm;
    }

    public static Brush BrushOf(string hex)
    {
        if (BrushCache.TryGetValue(hex, out var b)) return b;
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            b = new SolidColorBrush(c);
        }
        catch { b = Brushes.Black; }
        // Freezing makes the brush immutable and shareable across threads, which suits a static
        // cache reused by every surface.
        b.Freeze();
        BrushCache[hex] = b;
        return b;
    }

    /// <summary>
    /// A transform is pushed even for near-zero angles (Identity), so every call must be paired
    /// with exactly one Pop.
    /// </summary>
    public void PushRotation(double degrees, double cx, double cy)
        => _dc.PushTransform(Math.Abs(degrees) > 0.01 ? new RotateTransform(degrees, cx, cy) : Transform.Identity);

    public void Pop() => _dc.Pop();

    public void FillRect(double x, double y, double w, double h, string color)
        => _dc.DrawRectangle(BrushOf(color), null, new Rect(x, y, w, h));

    public void StrokeRect(double x, double y, double w, double h, double thickness, string color,
        double radius, string? fill)
    {
        var pen = new Pen(BrushOf(color), thickness);
        // Half the pen width falls outside the path, so insetting by half the thickness keeps the
        // stroke inside the box: w 20 with thickness 0.5 gives a rect at x+0.25 with width 19.5.
        // The 0.01 floor stops the size going negative when the stroke is thicker than the box.
        double inset = thickness / 2;
        var rect = new Rect(x + inset, y + inset, Math.Max(0.01, w - thickness), Math.Max(0.01, h - thickness));
        _dc.DrawRoundedRectangle(fill is not null ? BrushOf(fill) : null, pen, rect, radius, radius);
    }

    public void Ellipse(double x, double y, double w, double h, double thickness, string color, string? fill)
    {
        var pen = new Pen(BrushOf(color), thickness);
        _dc.DrawEllipse(fill is not null ? BrushOf(fill) : null, pen,
            new Point(x + w / 2, y + h / 2),
            Math.Max(0.01, w / 2 - thickness / 2),
            Math.Max(0.01, h / 2 - thickness / 2));
    }

    public void Line(double x1, double y1, double x2, double y2, double thickness, string color)
        => _dc.DrawLine(new Pen(BrushOf(color), thickness), new Point(x1, y1), new Point(x2, y2));

    private static Typeface MakeTypeface(string family, bool bold, bool italic)
    {
        try
        {
            return new Typeface(new FontFamily(family),
                italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        }
        catch { return new Typeface("Arial"); }
    }

    /// <summary>
    /// The em size in mm is points divided by LabelRenderer.PtPerMm, and pixelsPerDip receives
    /// pixels per mm because the drawing unit is mm. An empty string is drawn as one space, so it
    /// still has a line height.
    /// </summary>
    private FormattedText Make(string s, Typeface tf, double sizePt, string color, bool underline)
    {
        // 1 pt = 1/72 inch = 1/2.834645669 mm.
        var ft = new FormattedText(s.Length == 0 ? " " : s,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, tf, sizePt / LabelRenderer.PtPerMm,
            BrushOf(color), _pixelsPerMm);
        if (underline) ft.SetTextDecorations(TextDecorations.Underline);
        return ft;
    }

    public void Text(double x, double y, double w, double h, string text, string font, double sizePt,
        bool bold, bool italic, bool underline, TextAlign align, VAlign valign, bool wrap, bool autoFit,
        string color)
    {
        var tf = MakeTypeface(font, bold, italic);
        var lay = TextLayout.Arrange(text, w, h, sizePt, wrap, autoFit,
            (s, pt) => { var f = Make(s, tf, pt, color, false); return (f.WidthIncludingTrailingWhitespace, f.Height); });

        // The loop uses lay.SizePt, not sizePt, for drawing. Example: with h 10 and two lines of 4
        // mm, blockH is 8, so Middle starts at y+1 and Bottom at y+2.
        double blockH = lay.LineHeightMm * lay.Lines.Count;
        double ty = valign switch
        {
            VAlign.Middle => y + (h - blockH) / 2,
            VAlign.Bottom => y + h - blockH,
            _ => y
        };
        // The clip is widened by 0.2 mm on each side so glyphs at the box edges are not cut; the
        // matching Pop follows the loop.
        _dc.PushClip(new RectangleGeometry(new Rect(x - 0.2, y - 0.2, w + 0.4, h + 0.4)));
        for (int i = 0; i < lay.Lines.Count; i++)
        {
            var ft = Make(lay.Lines[i], tf, lay.SizePt, color, underline);
            double lw = ft.WidthIncludingTrailingWhitespace;
            double tx = align switch
            {
                TextAlign.Center => x + (w - lw) / 2,
                TextAlign.Right => x + w - lw,
                _ => x
            };
            _dc.DrawText(ft, new Point(tx, ty + i * lay.LineHeightMm));
        }
        _dc.Pop();
    }

    public void Image(double x, double y, double w, double h, byte[] png, bool keepAspect)
    {
        var bmp = ImageHelper.Decode(png);
        if (bmp is null) return;
        double dw = w, dh = h, dx = x, dy = y;
        if (keepAspect && bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
        {
            // Scales by the tighter axis and centres the result: a 40×20 mm box with a 200×200 px
            // bitmap gives s = min(0.2, 0.1) = 0.1, so a 20×20 mm image is drawn at x+10.
            double s = Math.Min(w / bmp.PixelWidth, h / bmp.PixelHeight);
            dw = bmp.PixelWidth * s; dh = bmp.PixelHeight * s;
            dx = x + (w - dw) / 2; dy = y + (h - dh) / 2;
        }
        _dc.DrawImage(bmp, new Rect(dx, dy, dw, dh));
    }
}

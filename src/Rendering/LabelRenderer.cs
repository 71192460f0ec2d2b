/*
 * Draws every element of a label onto an abstract surface, in millimetres with the origin at the
 * top left. Draw paints an optional stretched background, then each object in list order inside a
 * rotation pushed about its centre, so later objects paint over earlier ones. DrawObject sends
 * each kind of object to surface calls. Bound data is resolved against the record context first.
 * Barcodes are encoded through BarcodeRenderer and then drawn as filled rectangles, one per run of
 * dark modules. Errors are logged per object, so one bad object does not stop the rest of the
 * label.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;

namespace BarcodeLabelMaker.Rendering;

// Draws a LabelDocument using an IDrawSurface (preview on screen, or a PDF file). Coordinates in mm,
// y down from the top-left of the label. All drawing happens here so print matches preview exactly.

public static class LabelRenderer
{
    /// <summary>1 mm expressed in PostScript points.</summary>
    public const double PtPerMm = 72.0 / 25.4;

    public static void Draw(LabelDocument doc, RecordContext ctx, IDrawSurface s, bool includeBackground)
    {
        if (includeBackground && doc.BackgroundImageBase64 != null)
        {
            try
            {
                // keepAspect is false, so the background is stretched to cover the whole label.
                s.Image(0, 0, doc.LabelWidth, doc.LabelHeight,
                        Convert.FromBase64String(doc.BackgroundImageBase64), keepAspect: false);
            }
            catch (Exception ex) { AppPaths.Log("background: " + ex.Message); }
        }

        foreach (var o in doc.Objects)
        {
            // Each object rotates about its own centre, for example X=10 and Width=20 give cx=20.
            double cx = o.X + o.Width / 2, cy = o.Y + o.Height / 2;
            s.PushRotation(o.Rotation, cx, cy);
            // The catch sits inside the push/pop pair, so Pop still runs after a failed object and
            // the rotation stack stays balanced.
            try { DrawObject(o, ctx, s); }
            catch (Exception ex) { AppPaths.Log($"draw {o.Name}: {ex.Message}"); }
            s.Pop();
        }
    }

    private static void DrawObject(LabelObject o, RecordContext ctx, IDrawSurface s)
    {
        switch (o)
        {
            case TextObject t:
            {
                string txt = DataResolver.Resolve(t.Data, ctx);
                s.Text(t.X, t.Y, t.Width, t.Height, txt, t.FontFamily, t.FontSizePt, t.Bold, t.Italic, t.Underline,
                       t.Align, t.VerticalAlign, t.WordWrap, t.AutoFit, t.Color);
                break;
            }
            case BoxObject b:
                if (b.Ellipse) s.Ellipse(b.X, b.Y, b.Width, b.Height, b.ThicknessMm, b.Color, b.FillColor);
                else s.StrokeRect(b.X, b.Y, b.Width, b.Height, b.ThicknessMm, b.Color, b.CornerRadiusMm, b.FillColor);
                break;

            case LineObject l:
                DrawLine(l, s);
                break;

            case ImageObject img:
            {
                // A data path resolves to an image FILE; otherwise the embedded image.
                byte[]? data = null;
                // A resolved path wins if the file exists; if not, the embedded image is used, and
                // with neither a thin grey outline marks the spot.
                if (img.PathData != null)
                {
                    string p = DataResolver.Resolve(img.PathData, ctx);
                    if (File.Exists(p)) data = ImageHelper.ToPng(File.ReadAllBytes(p));
                }
                data ??= img.ImageBase64 != null ? Convert.FromBase64String(img.ImageBase64) : null;

                if (data != null) s.Image(img.X, img.Y, img.Width, img.Height, data, img.KeepAspect);
                else s.StrokeRect(img.X, img.Y, img.Width, img.Height, 0.2, "#888888", 0, null);
                break;
            }

            case BarcodeObject bc:
                DrawBarcode(bc, ctx, s);
                break;
        }
    }

    private static void DrawLine(LineObject l, IDrawSurface s)
    {
        double x1, y1, x2, y2;
        // Direction 1 runs top-left to bottom-right and 2 runs bottom-left to top-right; any other
        // value draws a straight line through the box centre.
        if (l.Direction == 1) { x1 = l.X; y1 = l.Y; x2 = l.X + l.Width; y2 = l.Y + l.Height; }           // TLBR
        else if (l.Direction == 2) { x1 = l.X; y1 = l.Y + l.Height; x2 = l.X + l.Width; y2 = l.Y; }      // BLTR
        else if (l.Width >= l.Height) { y1 = y2 = l.Y + l.Height / 2; x1 = l.X; x2 = l.X + l.Width; }    // horizontal
        else { x1 = x2 = l.X + l.Width / 2; y1 = l.Y; y2 = l.Y + l.Height; }                              // vertical
        s.Line(x1, y1, x2, y2, l.ThicknessMm, l.Color);
    }

    public static void DrawBarcode(BarcodeObject bc, RecordContext ctx, IDrawSurface s)
    {
        string data = DataResolver.Resolve(bc.Data, ctx);
        var enc = BarcodeRenderer.Encode(bc.Symbology, data);
        // The quiet zone is inset on every side, for example Width 40 with 2 mm gives contentW 36;
        // sizes are floored at 0.1 mm so divisions stay positive.
        double q = Math.Max(0, bc.QuietZoneMm);
        double contentX = bc.X + q, contentY = bc.Y + q;
        double contentW = Math.Max(0.1, bc.Width - 2 * q);
        double contentH = Math.Max(0.1, bc.Height - 2 * q);

        // Invalid data is shown in the label itself, as a red outline with wrapped message text,
        // instead of as a blank.
        if (enc.Error != null)
        {
            s.StrokeRect(bc.X, bc.Y, bc.Width, bc.Height, 0.2, "#CC0000", 0, null);
            s.Text(bc.X, bc.Y, bc.Width, bc.Height, $"Invalid data for {bc.Symbology}: {enc.Error}",
                   "Arial", 6, false, false, false, TextAlign.Center, VAlign.Middle, true, false, "#CC0000");
            return;
        }

        // The text strip is 1.3 font heights converted from points to millimetres, for example 10
        // pt becomes about 3.53 mm and so a 4.59 mm strip; 2D symbols get none.
        double textH = (bc.ShowText && !enc.Is2D) ? bc.FontSizePt / PtPerMm * 1.3 : 0;
        double barH = Math.Max(0.5, contentH - textH);

        if (enc.Is2D)
        {
            // Square cells take the smaller of the two fits, for example 20×30 mm for 21×21
            // modules gives a pitch of about 0.95 mm, and the symbol is centred in the spare
            // space.
            double pitch = Math.Min(contentW / enc.Columns, contentH / enc.Rows);
            double ox = contentX + (contentW - pitch * enc.Columns) / 2;
            double oy = contentY + (contentH - pitch * enc.Rows) / 2;
            for (int row = 0; row < enc.Rows; row++)
            {
                int x = 0;
                while (x < enc.Columns)
                {
                    if (!enc.Modules[x, row]) { x++; continue; }
                    int len = 1;
                    while (x + len < enc.Columns && enc.Modules[x + len, row]) len++;
                    // A run of adjacent dark cells becomes one rectangle, and the extra 0.001 mm
                    // lets neighbouring rectangles overlap so no hairline gap appears.
                    s.FillRect(ox + x * pitch, oy + row * pitch, pitch * len + 0.001, pitch + 0.001, bc.Color);
                    x += len;
                }
            }
            return;
        }

        // Linear: run-length encode the single row of modules, expand to fill `contentW`.
        double mod = contentW / enc.Columns;
        int col = 0;
        while (col < enc.Columns)
        {
            if (!enc.Modules[col, 0]) { col++; continue; }
            int run = 1;
            while (col + run < enc.Columns && enc.Modules[col + run, 0]) run++;
            s.FillRect(contentX + col * mod, contentY, mod * run + 0.001, barH, bc.Color);
            col += run;
        }

        if (bc.ShowText)
        {
            // The label under the bars shows the resolved payload text, not anything the encoder
            // returned.
            s.Text(contentX, contentY + barH, contentW, textH, data, bc.FontFamily, bc.FontSizePt,
                   false, false, false, TextAlign.Center, VAlign.Middle, false, false, bc.Color);
        }
    }
}

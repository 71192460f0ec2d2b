/*
 * Writes a label design and its records to PDF and reads the design back. Export lays records out
 * on sheets: one label per page when the page fits the label, otherwise a grid of labels per page.
 * For each label it translates and clips the PDFsharp graphics, then hands LabelRenderer.Draw a
 * PdfSurface that maps its drawing calls onto XGraphics. The design is then stored as gzipped JSON
 * in a stream object linked from the catalog, and ReadDesign follows that link back. Export calls
 * EnsureFonts on entry, so the font resolver is installed before any XFont is made.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SysMedia = System.Windows.Media;

namespace BarcodeLabelMaker.Rendering;

/// <summary>
/// PDF output through PDFsharp. The document design is gzipped into the PDF
/// catalog dictionary under a private key so a PDF saved from the program can
/// be reopened with every module intact.
/// </summary>
public static class PdfExporter
{
    /// <summary>
    /// Set even when installing the resolver throws, so a failure is logged once and not retried on
    /// later exports.
    /// </summary>
    private static bool _fontsReady;
    private const string DesignKey = "/BLMDesign";

    public static void EnsureFonts()
    {
        if (_fontsReady) return;
        try
        {
            // An already installed resolver is kept; only a missing one is filled in with
            // WindowsFontResolver.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }
        catch (Exception ex) { AppPaths.Log("font resolver: " + ex.Message); }
        _fontsReady = true;
    }

    /// <summary>
    /// Returns the number of pages written; an empty record list adds no pages and returns 0, but
    /// the design is still embedded and the file saved.
    /// </summary>
    public static int Export(LabelDocument doc, List<RecordContext> records, string path, bool includeBackground)
    {
        EnsureFonts();
        var pdf = new PdfDocument();
        pdf.Info.Title = doc.Title;
        pdf.Info.Creator = "BarcodeLabelMaker";

        var page = doc.Page;
        // Labels per page, e.g. 3 columns by 8 rows gives 24; a zero or negative grid is clamped
        // to 1 so the outer loop always advances.
        int perSheet = page.FitPageToLabel ? 1 : Math.Max(1, page.Columns * page.Rows);
        int sheets = 0;

        for (int first = 0; first < records.Count; first += perSheet)
        {
            var pdfPage = pdf.AddPage();
            // In fit mode the page takes the label's own size, so each page holds exactly one
            // label at the origin.
            double pw = page.FitPageToLabel ? doc.LabelWidth : page.PageWidth;
            double ph = page.FitPageToLabel ? doc.LabelHeight : page.PageHeight;
            pdfPage.Width = XUnit.FromMillimeter(pw);
            pdfPage.Height = XUnit.FromMillimeter(ph);

            using (var gfx = XGraphics.FromPdfPage(pdfPage))
            {
                // Page size is converted from millimetres, and after this scale the drawing
                // coordinates are in the same units as LabelWidth and the margins.
                gfx.ScaleTransform(LabelRenderer.PtPerMm, LabelRenderer.PtPerMm);

                for (int i = 0; i < perSheet && first + i < records.Count; i++)
                {
                    double ox = 0, oy = 0;
                    if (!page.FitPageToLabel)
                    {
                        // Fills rows left to right, e.g. with 3 columns slot 4 lands at col 1, row
                        // 1, offset by MarginLeft plus one label width and one GapX.
                        int col = i % Math.Max(1, page.Columns);
                        int row = i / Math.Max(1, page.Columns);
                        ox = page.MarginLeft + col * (doc.LabelWidth + page.GapX);
                        oy = page.MarginTop + row * (doc.LabelHeight + page.GapY);
                    }
                    // Save and Restore bracket each label so its translation and clip do not carry
                    // over to the next slot.
                    var state = gfx.Save();
                    gfx.TranslateTransform(ox, oy);
                    // Clipping to the label rectangle keeps content that overflows a label from
                    // bleeding into its neighbours.
                    gfx.IntersectClip(new XRect(0, 0, doc.LabelWidth, doc.LabelHeight));
                    LabelRenderer.Draw(doc, records[first + i],
                        new PdfSurface(gfx), includeBackground);
                    gfx.Restore(state);
                }
                sheets++;
            }
        }

        // Must run before Save so the design object is written into the file.
        EmbedDesign(pdf, doc);
        pdf.Save(path);
        return sheets;
    }

    /// <summary>
    /// Gzips the design into a stream object and anchors it on the catalog.
    /// </summary>
    private static void EmbedDesign(PdfDocument pdf, LabelDocument doc)
    {
        byte[] text = Encoding.UTF8.GetBytes(doc.ToJson());
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable, and disposing the gzip stream before ToArray flushes the
        // compressed tail into it.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
            gz.Write(text, 0, text.Length);

        var dict = new PdfDictionary(pdf);
        // No /Filter entry is set, so the stream holds raw gzip bytes, which ReadDesign recognises
        // by their magic header.
        dict.Elements["/Type"] = new PdfName(DesignKey);
        dict.Elements["/Version"] = new PdfString(doc.FormatVersion);
        dict.CreateStream(ms.ToArray());
        // Registering the dictionary as an indirect object gives it the Reference that the catalog
        // entry points at.
        pdf.Internals.AddObject(dict);
        ((PdfDictionary)pdf.Internals.Catalog).Elements[DesignKey] = dict.Reference;
    }

    public static bool IsPdf(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[5];
            // A file shorter than five bytes, or one that cannot be opened, counts as not a PDF.
            return fs.Read(head, 0, 5) == 5 && head[0] == '%' && head[1] == 'P' &&
                   head[2] == 'D' && head[3] == 'F' && head[4] == '-';
        }
        catch { return false; }
    }

    public static LabelDocument? ReadDesign(string path)
    {
        // Import mode is enough here because the document is only read.
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var dict = ((PdfDictionary)pdf.Internals.Catalog).Elements.GetDictionary(DesignKey);
        // A PDF without the private catalog key, such as one from another program, yields null
        // instead of a design.
        if (dict?.Stream == null) return null;
        byte[] raw = dict.Stream.Value;

        // A stream with a /Filter entry is decoded by PDFsharp; otherwise the
        // bytes are gzip inside a plain stream. Take whichever is present.
        byte[] bytes = dict.Elements.ContainsKey("/Filter")
            ? dict.Stream.UnfilteredValue : raw;
        // Only bytes starting with the gzip magic 0x1f 0x8b are decompressed; anything else is
        // taken as plain UTF-8 JSON.
        if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            using var input = new MemoryStream(bytes);
            using var gz = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gz.CopyTo(output);
            bytes = output.ToArray();
        }
        return LabelDocument.FromJson(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// Saves a one-page PDF of the preview record, so the file shows the label and still carries
    /// the embedded design for reopening.
    /// </summary>
    public static void SaveDocument(LabelDocument doc, RecordContext preview, string path)
    {
        Export(doc, new List<RecordContext> { preview },
            path, doc.ShowBackgroundInOutput);
    }

    /// <summary>
    /// Builds a context that lets a design be drawn without real data. Duplicate prompt names make
    /// ToDictionary throw. A SerialCounter of 100 gives SerialBase 99.
    /// </summary>
    public static RecordContext PlaceholderContext(LabelDocument doc)
    {
        // placeholders: field names bracketed, prompts by their default or bracketed name
        return new RecordContext
        {
            Index = 0,
            Fields = doc.Data.KnownFields.ToDictionary(f => f, f => "[" + f + "]",
                         StringComparer.OrdinalIgnoreCase),
            Prompts = DataResolver.CollectPrompts(doc)
                         .ToDictionary(p => p.Name, p =>
                             p.Default.Length > 0 ? p.Default : "[" + p.Name + "]"),
            SerialBase = Config.Current.SerialCounter - 1,
        };
    }

    /// <summary>
    /// Each IDrawSurface call becomes a PDFsharp call on the label-local, already clipped graphics,
    /// with colours passed as strings.
    /// </summary>
    private sealed class PdfSurface : IDrawSurface
    {
        private readonly XGraphics _g;
        private readonly Stack<XGraphicsState> _states = new Stack<XGraphicsState>();

        public PdfSurface(XGraphics g) { _g = g; }

        /// <summary>
        /// Parses through the WPF ColorConverter, so "#80FF0000" keeps its alpha; any string the
        /// converter rejects draws in black.
        /// </summary>
        private static XColor Col(string hex)
        {
            try
            {
                var c = (SysMedia.Color)SysMedia.ColorConverter.ConvertFromString(hex);
                return XColor.FromArgb(c.A, c.R, c.G, c.B);
            }
            catch { return XColors.Black; }
        }

        public void PushRotation(double degrees, double cx, double cy)
        {
            // The state is pushed even for a negligible angle, so every PushRotation is matched by
            // a Pop; Pop on an empty stack does nothing.
            _states.Push(_g.Save());
            if (Math.Abs(degrees) > 0.01)
                _g.RotateAtTransform(degrees, new XPoint(cx, cy));
        }

        public void Pop()
        {
            if (_states.Count > 0) _g.Restore(_states.Pop());
        }

        public void FillRect(double x, double y, double w, double h, string color)
        {
            _g.DrawRectangle(new XSolidBrush(Col(color)), x, y, w, h);
        }

        public void StrokeRect(double x, double y, double w, double h,
            double thickness, string color, double radius, string? fill)
        {
            var pen = new XPen(Col(color), thickness);
            XBrush? brush = fill != null ? new XSolidBrush(Col(fill)) : null;
            // A pen strokes centred on the path, so the rectangle is inset by half the thickness;
            // x 0, w 10, thickness 1 gives 0.5 to 9.5 and the ink spans 0 to 10.
            double half = thickness / 2;
            // The 0.01 floor keeps the size positive when the stroke is as thick as the box.
            double rx = x + half, ry = y + half, rw = Math.Max(0.01, w - thickness),
                rh = Math.Max(0.01, h - thickness);
            if (radius > 0)
            {
                // PDFsharp takes the corner ellipse size, so the radius is doubled.
                if (brush != null) _g.DrawRoundedRectangle(pen, brush, new XRect(rx, ry, rw, rh),
                    new XSize(radius * 2, radius * 2));
                else _g.DrawRoundedRectangle(pen, new XRect(rx, ry, rw, rh),
                    new XSize(radius * 2, radius * 2));
            }
            else if (brush != null) _g.DrawRectangle(pen, brush, new XRect(rx, ry, rw, rh));
            else _g.DrawRectangle(pen, new XRect(rx, ry, rw, rh));
        }

        public void Ellipse(double x, double y, double w, double h,
            double thickness, string color, string? fill)
        {
            var pen = new XPen(Col(color), thickness);
            // Same half-thickness inset as StrokeRect, so the outline stays inside w by h.
            double half = thickness / 2;
            var rect = new XRect(x + half, y + half,
                Math.Max(0.01, w - thickness), Math.Max(0.01, h - thickness));
            if (fill != null) _g.DrawEllipse(pen, new XSolidBrush(Col(fill)), rect);
            else _g.DrawEllipse(pen, rect);
        }

        public void Line(double x1, double y1, double x2, double y2,
            double thickness, string color)
        {
            _g.DrawLine(new XPen(Col(color), thickness), x1, y1, x2, y2);
        }

        private XFont MakeFont(string family, double sizePt, bool bold, bool italic, bool underline)
        {
            var style = XFontStyleEx.Regular;
            if (bold) style |= XFontStyleEx.Bold;
            if (italic) style |= XFontStyleEx.Italic;
            if (underline) style |= XFontStyleEx.Underline;
            try
            {
                // The graphics are scaled by PtPerMm, so dividing here makes the glyphs come out
                // at sizePt points. A family that fails to load falls back to Arial at the same
                // size and style.
                return new XFont(family, sizePt / LabelRenderer.PtPerMm, style);
            }
            catch { return new XFont("Arial", sizePt / LabelRenderer.PtPerMm, style); }
        }

        public void Text(double x, double y, double w, double h, string text,
            string font, double sizePt, bool bold, bool italic, bool underline,
            TextAlign align, VAlign valign, bool wrap, bool autoFit, string color)
        {
            // layout decisions come from TextLayout, measured with this surface's fonts
            var lay = TextLayout.Arrange(text, w, h, sizePt, wrap, autoFit,
                (s, pt) => { var f = MakeFont(font, pt, bold, italic, underline);
                            // An empty string is measured as a space so a blank line still has a
                            // width and a height.
                            return (_g.MeasureString(s.Length == 0 ? " " : s, f).Width, f.GetHeight()); });
            var xf = MakeFont(font, lay.SizePt, bold, italic, underline);
            var brush = new XSolidBrush(Col(color));
            double total = lay.LineHeightMm * lay.Lines.Count;
            // With h 10 and total 4, Middle starts at y + 3 and Bottom at y + 6; longer text gives
            // a negative offset and spills both ways into the clip.
            double firstY = valign switch
            {
                VAlign.Middle => y + (h - total) / 2,
                VAlign.Bottom => y + h - total,
                _ => y,
            };
            var clip = _g.Save();
            // clip half a point past the box: a Top aligned fit line sits flush
            // on the box edge and an exact clip would shave off its top.
            _g.IntersectClip(new XRect(x - 0.2, y - 0.2, w + 0.4, h + 0.4));
            for (int i = 0; i < lay.Lines.Count; i++)
            {
                var line = lay.Lines[i];
                // Each line is measured again with the final font so the alignment uses its actual
                // width, e.g. Right puts a 6 wide line in a 10 wide box at x + 4.
                double width = _g.MeasureString(line.Length == 0 ? " " : line, xf).Width;
                double lx = align switch
                {
                    TextAlign.Center => x + (w - width) / 2,
                    TextAlign.Right => x + w - width,
                    _ => x,
                };
                // The 0.1 floor keeps the layout rectangle non-empty for blank lines.
                var rect = new XRect(lx, firstY + i * lay.LineHeightMm,
                    Math.Max(width, 0.1), lay.LineHeightMm);
                _g.DrawString(line, xf, brush, rect, XStringFormats.TopLeft);
            }
            _g.Restore(clip);
        }

        public void Image(double x, double y, double w, double h, byte[] png, bool keepAspect)
        {
            try
            {
                using var ms = new MemoryStream(png, 0, png.Length, writable: false, publiclyVisible: true);
                using var xi = XImage.FromStream(ms);
                double dw = w, dh = h, ox = x, oy = y;
                // Without keepAspect, or when the pixel size is zero, the image stretches to fill
                // the whole slot.
                if (keepAspect && xi.PixelWidth > 0 && xi.PixelHeight > 0)
                {
                    // uniform scale, centered horizontally and vertically in the slot
                    double scale = Math.Min(w / xi.PixelWidth,
                                            h / xi.PixelHeight);
                    // For a 100 by 100 px image in a 40 by 20 slot the scale is 0.2, giving 20 by
                    // 20 and an ox shift of 10.
                    dw = xi.PixelWidth * scale; dh = xi.PixelHeight * scale;
                    ox += (w - dw) / 2.0; oy += (h - dh) / 2.0;
                }
                _g.DrawImage(xi, ox, oy, dw, dh);
            }
            catch (Exception ex) { AppPaths.Log("pdf image: " + ex.Message); }
        }
    }
}

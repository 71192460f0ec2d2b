/*
 * Dispatches headless command-line modes chosen by the first argument: license management, export
 * of a saved label to PDF, import of a .btw file, a self-test round trip, rendering a label to
 * PNG, and a screenshot of the main window. Each mode reports its outcome through Report, which
 * logs it, appends it to cli.log beside the executable and prints it to the console. Each mode
 * then returns a process exit code: 0 on success, 1 on any exception, 2 for an unknown option, 3
 * for a failed self-test comparison and 4 when export is not licensed. SampleDocument and
 * ColorLogoPng build the in-memory design that the self-test saves, reloads and exports.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BarcodeLabelMaker.Import;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;
using BarcodeLabelMaker.Views;

namespace BarcodeLabelMaker.Services;

public static class CommandLine
{
    /// <summary>Headless modes used for testing and automation.</summary>
    public static int Run(string[] args)
    {
        // Every mode runs inside this try, so any failure ends as a FAILED report and exit code 1
        // rather than an unhandled exception. That includes missing arguments, such as no args at
        // all making args[0] throw.
        try
        {
            // The option is matched case-insensitively, so --EXPORT and --export select the same
            // mode.
            var mode = args[0].ToLowerInvariant();
            switch (mode)
            {
                case "--license":
                    // With no sub-command after --license, or with an unrecognised one, the
                    // default branch reports the current status, the hardware id and the trial
                    // start.
                    var lm = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                    switch (lm)
                    {
                        case "activate":
                            LicenseService.Activate(args[2]);
                            Report("Activated: " + LicenseService.Check().Summary);
                            return 0;
                        case "verify":
                            // verify only parses the key in args[2] and prints its fields without
                            // calling Activate; a null expiry prints as never.
                            var info = LicenseService.Parse(args[2]);
                            Report($"VALID id={info.Id} email={info.Email} product={info.Product} expires={info.Expires?.ToString("yyyy-MM-dd") ?? "never"} kid={info.Kid}");
                            return 0;
                        case "deactivate":
                            LicenseService.Deactivate();
                            Report("Deactivated. " + LicenseService.Check().Summary);
                            return 0;
                        case "ui":
                            new LicenseWindow(LicenseService.Check(), false).ShowDialog();
                            Report("License window closed: " + LicenseService.Check().Summary);
                            return 0;
                        default:
                            var st = LicenseService.Check();
                            Report($"{st.Summary}; hwid={LicenseService.HardwareId()}; trial start={st.TrialStart:yyyy-MM-dd}");
                            return 0;
                    }
                case "--export":
                    // Export is gated before any file is read: when CanExport rejects the current
                    // license state, the mode returns 4 without loading the document or writing
                    // output.
                    var gate = LicenseService.Check();
                    if (!LicenseService.CanExport(gate))
                    {
                        Report("Export blocked: " + gate.Summary + ". Enter a license key (--license activate <key>).");
                        return 4;
                    }
                    var doc = LabelDocument.Load(args[1]);
                    // Positional arguments are the label file (1), the PDF path (2) and the copy
                    // count (3); a missing or non-numeric count means 1 copy.
                    var copies = args.Length > 3 && int.TryParse(args[3], out var c) ? c : 1;
                    // Arguments from index 4 on that contain '=' become prompt answers, split at
                    // the first '='. Batch=B-77 gives key Batch and value B-77, and a=b=c gives
                    // key a and value b=c. Arguments without '=' are ignored, and a repeated key
                    // makes ToDictionary throw, which ends as exit code 1.
                    var kv = args.Skip(4).Where(a => a.Contains('=')).ToDictionary(
                        a => a[..a.IndexOf('=')], a => a[(a.IndexOf('=') + 1)..]);
                    System.Data.DataTable table = null;
                    if (doc.Data.Kind != DataSourceKind.None)
                    {
                        // The data source password comes from the BLM_DB_PASSWORD environment
                        // variable, not the arguments. When the document has no data source the
                        // table stays null and BuildRecords produces plain copies.
                        var pw = Environment.GetEnvironmentVariable("BLM_DB_PASSWORD");
                        table = OdbcService.Query(doc.Data, pw, null);
                    }
                    // The serial base passed on is the configured counter minus one, so a counter
                    // of 1 gives base 0 and the first label's serial equals the binding's
                    // SerialStart.
                    var records = DataResolver.BuildRecords(doc, table, copies, kv,
                        Config.Current.SerialCounter - 1);
                    var pages = PdfExporter.Export(doc, records, args[2], doc.ShowBackgroundInOutput);
                    // The label count is rows times copies when a table was read, or just the
                    // copies without one.
                    Report($"Exported {records.Count} labels on {pages} pages to {args[2]}");
                    return 0;
                case "--import":
                    var imported = BtwImporter.Import(args[1]);
                    // The output format follows the extension of args[2]: a .pdf target is written
                    // through SaveDocument with placeholder record values, and anything else is
                    // saved as a native label file.
                    if (args[2].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        PdfExporter.SaveDocument(imported, PdfExporter.PlaceholderContext(imported), args[2]);
                    else
                        imported.Save(args[2]);
                    Report($"Imported {args[1]} -> {args[2]}: {imported.LabelWidth}x{imported.LabelHeight} mm, {imported.Objects.Count} objects\n{imported.ImportNotes}");
                    return 0;
                case "--selftest":
                    var dir = args.Length > 1 ? args[1] : AppPaths.ExeDir;
                    Directory.CreateDirectory(dir);
                    var sample = SampleDocument();
                    var path = Path.Combine(dir, "selftest.lbl");
                    sample.Save(path);
                    var loaded = LabelDocument.Load(path);
                    // Three copies with a Batch prompt answer and serial base 0 exercise the
                    // serial, prompt and date placeholders of the sample design.
                    var testRecords = DataResolver.BuildRecords(loaded, null, 3,
                        new Dictionary<string, string> { ["Batch"] = "B-77" }, 0);
                    var pdf = Path.Combine(dir, "selftest.pdf");
                    int testPages = PdfExporter.Export(loaded, testRecords, pdf, false);
                    var pdfInfo = new FileInfo(pdf);
                    // PDF-as-source round trip: label->PDF->open->modify->save as PDF->reopen identical.
                    var viaPdf = Path.Combine(dir, "selftest-label.pdf");
                    // The design is saved as a PDF and reopened through LabelDocument.Load.
                    // Comparing the JSON of the two documents checks that the design read back
                    // from the PDF matches, and any difference returns exit code 3.
                    PdfExporter.SaveDocument(loaded, PdfExporter.PlaceholderContext(loaded), viaPdf);
                    var reopened = LabelDocument.Load(viaPdf);
                    if (reopened.ToJson() != loaded.ToJson())
                    {
                        Report("Selftest FAILED: design read back from the PDF differs from the original.");
                        return 3;
                    }
                    Report($"Selftest OK: {loaded.Objects.Count} objects round-tripped, {testPages} pages, PDF {pdfInfo.Length} bytes at {pdf}; PDF label reopened identical ({new FileInfo(viaPdf).Length} bytes)");
                    return 0;
                case "--png":
                    // --png <in> <out.png> [pixels per mm]
                    var src = args[1].EndsWith(".btw", StringComparison.OrdinalIgnoreCase)
                        ? BtwImporter.Import(args[1])
                        : LabelDocument.Load(args[1]);
                    // Label sizes are in mm, so the scale is pixels per millimetre; the default 8
                    // turns a 100 x 50 mm label into 800 x 400 pixels.
                    double pixelsPerMm = args.Length > 3 && double.TryParse(args[3], out var d) ? d : 8;
                    // Without a data source, every known field and prompt is shown as its own name
                    // in brackets, for example a field Lot renders as [Lot], so the PNG previews
                    // the layout rather than real data.
                    var ctx = new RecordContext
                    {
                        Index = 0,
                        Fields = src.Data.KnownFields.ToDictionary(f => f, f => "[" + f + "]"),
                        Prompts = DataResolver.CollectPrompts(src).ToDictionary(p => p.Name, p => "[" + p.Name + "]"),
                    };
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        // The white background is drawn before the scale transform is pushed, so
                        // its rectangle is given in pixels; a 100 x 50 mm label at 8 px/mm fills
                        // 800 x 400.
                        dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                            new System.Windows.Rect(0, 0, src.LabelWidth * pixelsPerMm, src.LabelHeight * pixelsPerMm));
                        // After this transform the renderer works in millimetres, and Pop removes
                        // it before the drawing context closes.
                        dc.PushTransform(new System.Windows.Media.ScaleTransform(pixelsPerMm, pixelsPerMm));
                        LabelRenderer.Draw(src, ctx, new WpfSurface(dc, pixelsPerMm), true);
                        dc.Pop();
                    }
                    // The bitmap size is rounded up so partial pixels are kept: 100.5 mm at 8
                    // px/mm gives 804 pixels. At 96 DPI one device-independent unit is one pixel,
                    // matching the coordinates drawn above.
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)Math.Ceiling(src.LabelWidth * pixelsPerMm), (int)Math.Ceiling(src.LabelHeight * pixelsPerMm),
                        96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(visual);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var f = File.Create(args[2])) enc.Save(f);
                    Report($"Rendered {args[1]} to {args[2]} ({bmp.PixelWidth}x{bmp.PixelHeight})");
                    return 0;
                case "--uishot":
                    // The window is never shown; its content is measured, arranged and laid out by
                    // hand at 1280 x 800 so it can be rendered to a bitmap of exactly that size.
                    var win = new MainWindow { Width = 1280, Height = 820 };
                    // A file argument that does not exist is ignored and the empty main window is
                    // captured; args[2] is still needed as the output path.
                    if (args.Length > 1 && File.Exists(args[1])) win.OpenFile(args[1]);
                    var root = (System.Windows.UIElement)win.Content;
                    root.Measure(new System.Windows.Size(1280, 800));
                    root.Arrange(new System.Windows.Rect(0, 0, 1280, 800));
                    root.UpdateLayout();
                    var shot = new System.Windows.Media.Imaging.RenderTargetBitmap(1280, 800, 96, 96,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    shot.Render(root);
                    var pe = new PngBitmapEncoder();
                    pe.Frames.Add(BitmapFrame.Create(shot));
                    using (var f = File.Create(args[2])) pe.Save(f);
                    Report("UI rendered to " + args[2]);
                    return 0;
                default:
                    Report("Unknown option " + args[0]);
                    return 2;
            }
        }
        catch (Exception ex)
        {
            // The exception's ToString includes its type, message and stack trace in the report.
            Report($"FAILED: {ex}");
            return 1;
        }
    }

    /// <summary>
    /// Messages go to three places in order: the application log, a timestamped line in cli.log
    /// next to the executable, and the console. Failures writing cli.log or the console are
    /// swallowed, so a locked log file or a missing console does not change the mode's exit code.
    /// </summary>
    private static void Report(string msg)
    {
        AppPaths.Log("CLI: " + msg);
        try { File.AppendAllText(Path.Combine(AppPaths.ExeDir, "cli.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}"); } catch { }
        try { Console.WriteLine(msg); } catch { }
    }

    /// <summary>A demo design exercising every object type, used by selftest.</summary>
    public static LabelDocument SampleDocument()
    {
        // The sample is 100 x 50 mm and every object is placed in millimetres inside that area;
        // the box at 1,1 sized 98 x 48 leaves a 1 mm margin on each side.
        var doc = new LabelDocument
        {
            Title = "Selftest",
            LabelWidth = 100,
            LabelHeight = 50,
        };
        doc.Objects.Add(new BoxObject { Name = "Box 1", X = 1, Y = 1, Width = 98, Height = 48, ThicknessMm = 0.4, CornerRadiusMm = 2 });
        doc.Objects.Add(new TextObject
        {
            Name = "Text 1", X = 4, Y = 3, Width = 60, Height = 8, FontSizePt = 16, Bold = true,
            Data = new DataBinding { Kind = BindingKind.Fixed, Value = "Barcode Label Maker" },
        });
        // Text 2 and Barcode 1 share SerialStart 1000 and padding 6, so with serial base 0 the
        // first label shows 001000 in the text and SN001000 in the barcode.
        doc.Objects.Add(new TextObject
        {
            Name = "Text 2", X = 4, Y = 12, Width = 60, Height = 6, FontSizePt = 10,
            Data = new DataBinding
            {
                Kind = BindingKind.Composite, Value = "Serial {SERIAL}  Batch {PROMPT:Batch}  {DATE:yyyy-MM-dd}",
                SerialStart = 1000, SerialPadding = 6,
            },
        });
        doc.Objects.Add(new BarcodeObject
        {
            Name = "Barcode 1", X = 4, Y = 20, Width = 60, Height = 22,
            Symbology = BarcodeSymbology.Code128,
            Data = new DataBinding { Kind = BindingKind.Serial, SerialStart = 1000, SerialPadding = 6, Prefix = "SN" },
        });
        doc.Objects.Add(new BarcodeObject
        {
            Name = "QR 1", X = 70, Y = 12, Width = 26, Height = 26,
            Symbology = BarcodeSymbology.QRCode,
            Data = new DataBinding { Kind = BindingKind.Fixed, Value = "https://example.com/{SERIAL}" },
        });
        doc.Objects.Add(new TextObject
        {
            Name = "Text 3", X = 4, Y = 43, Width = 92, Height = 5, FontSizePt = 8,
            Align = TextAlign.Center,
            Data = new DataBinding { Kind = BindingKind.DateTime, DateFormat = "dd MMM yyyy HH:mm", Prefix = "Printed " },
        });
        doc.Objects.Add(new LineObject { Name = "Line 1", X = 4, Y = 19, Width = 92, Height = 0.4, ThicknessMm = 0.4 });
        doc.Objects.Add(new TextObject
        {
            Name = "Text 4", X = 70, Y = 3, Width = 26, Height = 8, FontSizePt = 9, Rotation = 0, Align = TextAlign.Right,
            Data = new DataBinding { Kind = BindingKind.Fixed, Value = "Rotated label text" },
        });
        doc.Objects[^1].Rotation = 0;
        // A full-colour PNG exercises colour through the PDF.
        doc.Objects.Add(new ImageObject
        {
            Name = "Logo 1", X = 70, Y = 40, Width = 26, Height = 8, KeepAspect = true,
            ImageBase64 = Convert.ToBase64String(ColorLogoPng()),
        });
        return doc;
    }

    /// <summary>A small framed PNG with four coloured swatches.</summary>
    public static byte[] ColorLogoPng()
    {
        // Drawing coordinates are pixels because the bitmap below uses 96 DPI: a black frame two
        // units wide around the 160 x 48 image, then four 30 x 32 swatches.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, new System.Windows.Media.Pen(Brushes.Black, 2), new System.Windows.Rect(1, 1, 158, 46));
            var colors = new[] { Brushes.Red, Brushes.LimeGreen, Brushes.DodgerBlue, Brushes.Gold };
            // Swatches start at x = 8 and step by 36, giving left edges 8, 44, 80 and 116; the
            // last ends at 146, inside the frame.
            for (int i = 0; i < 4; i++)
                dc.DrawRectangle(colors[i], null, new System.Windows.Rect(8 + i * 36, 8, 30, 32));
        }
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(160, 48, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The PNG is encoded in memory so the caller receives raw bytes, which SampleDocument
        // stores as Base64 in the image object.
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}

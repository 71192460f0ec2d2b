/*
 * Checks saving and loading. A native .lbl file and a PDF that embeds the design must both load
 * back to the same document, and a plain PDF is refused. Export must lay labels out one per page
 * or on a sheet, and the recent-files list must keep order, a cap and no duplicates. Sample
 * supplies the document, and ToJson equality stands for a full round trip.
 */
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;
using BarcodeLabelMaker.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BarcodeLabelMaker.Tests;

public class LabelFileTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("blm").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>One object of each type, with bindings of several kinds.</summary>
    static LabelDocument Sample()
    {
        var doc = new LabelDocument { Title = "Sample", LabelWidth = 80, LabelHeight = 40 };
        doc.Data.KnownFields.Add("Sku");
        doc.Objects.Add(new TextObject { Name = "T", X = 1, Y = 2, Bold = true, Data = { Kind = BindingKind.Composite, Value = "{Sku} {PROMPT:Lot}" } });
        doc.Objects.Add(new BarcodeObject { Name = "B", Symbology = BarcodeSymbology.QRCode, Data = { Kind = BindingKind.Serial, SerialPadding = 4 } });
        doc.Objects.Add(new LineObject { Name = "L", Direction = 2, ThicknessMm = 0.3 });
        doc.Objects.Add(new BoxObject { Name = "R", FillColor = "#FF0000", CornerRadiusMm = 1 });
        doc.Objects.Add(new BoxObject { Name = "E", Ellipse = true });
        doc.Objects.Add(new ImageObject { Name = "I", ImageBase64 = "AAEC", PathData = new DataBinding { Kind = BindingKind.DatabaseField, FieldName = "Pic" } });
        return doc;
    }

    [Fact]
    public void NativeLabelKeepsEveryObjectAndClonesShareNoBinding()
    {
        var doc = Sample();
        var path = Path.Combine(_dir, "a.lbl");
        doc.Save(path);
        var loaded = LabelDocument.Load(path);
        // Comparing types first catches an object loaded as the wrong subclass; ToJson then covers
        // every other setting.
        Assert.Equal(doc.Objects.Select(o => o.GetType()), loaded.Objects.Select(o => o.GetType()));
        Assert.Equal(doc.ToJson(), loaded.ToJson());

        // Editing a CloneObject copy and a Clone of the document must leave the original bindings
        // unchanged; SerialStart stays 1 because Sample never sets it.
        var copy = (TextObject)doc.Objects[0].CloneObject();
        copy.Data.Value = "changed";
        var clone = doc.Clone();
        ((BarcodeObject)clone.Objects[1]).Data.SerialStart = 9;
        Assert.Equal("{Sku} {PROMPT:Lot}", ((TextObject)doc.Objects[0]).Data.Value);
        Assert.Equal(1, ((BarcodeObject)doc.Objects[1]).Data.SerialStart);
    }

    [Fact]
    public void PdfLabelCarriesTheDesignAndExportLaysOutPages()
    {
        var doc = Sample();
        var path = Path.Combine(_dir, "label.pdf");
        PdfExporter.SaveDocument(doc, PdfExporter.PlaceholderContext(doc), path);
        Assert.Equal(doc.ToJson(), LabelDocument.Load(path).ToJson());

        // No table, 5 copies, no prompts and serial base 0 give five records; Export returns the
        // page count, one page per label when the page fits the label.
        var records = DataResolver.BuildRecords(doc, null, 5, new Dictionary<string, string>(), 0);
        Assert.Equal(5, PdfExporter.Export(doc, records, Path.Combine(_dir, "fit.pdf"), false));
        doc.Page = new PageLayout { FitPageToLabel = false, Columns = 2, Rows = 2 };
        var sheet = Path.Combine(_dir, "sheet.pdf");
        // A 2 x 2 sheet holds four labels, so five labels need two pages; the first page is
        // expected to be 210 mm wide to one decimal place.
        Assert.Equal(2, PdfExporter.Export(doc, records, sheet, false));
        using var read = PdfReader.Open(sheet, PdfDocumentOpenMode.Import);
        Assert.Equal(2, read.PageCount);
        Assert.Equal(210, read.Pages[0].Width.Millimeter, 1);
    }

    [Fact]
    public void PdfWithoutDesignIsRefused()
    {
        var path = Path.Combine(_dir, "plain.pdf");
        using (var pdf = new PdfDocument()) { pdf.AddPage(); pdf.Save(path); }
        Assert.Throws<InvalidDataException>(() => LabelDocument.Load(path));
    }

    [Fact]
    public void RecentFilesMoveToTheTopAndKeepTen()
    {
        // Twelve adds leave file11 down to file2, which also pushes out whatever the shared Config
        // held before. Re-adding file5 moves it to the top once, giving file5, file11, file10,
        // file9 and so on.
        for (int i = 0; i < 12; i++) Config.AddRecent("file" + i);
        Config.AddRecent("file5");
        var recent = Config.Current.RecentFiles;
        Assert.Equal(10, recent.Count);
        Assert.Equal(new[] { "file5", "file11", "file10", "file9" }, recent.Take(4));
        Assert.Single(recent, "file5");
    }
}

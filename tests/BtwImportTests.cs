/*
 * Assembles a Btw file byte by byte in a temporary directory and checks what BtwImporter recovers
 * from it. Write lays out the signature, a title string, a render PNG and a mask PNG each after
 * its length, then the zlib-compressed object container. The theory imports the file once with a
 * pHYs chunk in the render and once without. Other tests check that a native label and a truncated
 * file are refused, and how barcode class names map to symbologies.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BarcodeLabelMaker.Import;
using BarcodeLabelMaker.Models;
using Xunit;

namespace BarcodeLabelMaker.Tests;

/// <summary>Btw files built from the published format facts: magic, header, two PNGs, container.</summary>
public class BtwImportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory, which Dispose
    /// removes with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("blm").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static readonly byte[] Magic = Convert.FromHexString("0D0A4261722054656E64657220466F726D61742046696C650D0A");

    /// <summary>
    /// Writes in the machine's byte order, which is little-endian on the usual platforms.
    /// </summary>
    static byte[] I32(int v) => BitConverter.GetBytes(v);
    /// <summary>
    /// Three marker bytes, a one-byte character count, then UTF-16LE text: "Hello" gives 255, 254,
    /// 255, 5 and ten bytes. The cast keeps only the low byte of the count.
    /// </summary>
    static byte[] Str(string s) => [255, 254, 255, (byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    /// <summary>A PNG's signature and chunks, with 600 x 300 pixels at 10000 pixels per metre
    /// (60 x 30 mm) when it has a pHYs chunk; the importer reads no pixels.</summary>
    static byte[] Png(bool phys)
    {
        // The length counts only the data and is big-endian; four zero bytes sit where the CRC
        // goes.
        static byte[] Chunk(string type, params byte[][] data)
        {
            var body = data.SelectMany(d => d).ToArray();
            var len = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(len, body.Length);
            return [.. len, .. Encoding.ASCII.GetBytes(type), .. body, 0, 0, 0, 0];
        }
        static byte[] Be(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }
        // IHDR holds width 600, height 300, bit depth 8, colour type 6 and three zeros; the pHYs
        // unit byte 1 means metres.
        return [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", Be(600), Be(300), [8, 6, 0, 0, 0]),
            .. phys ? Chunk("pHYs", Be(10000), Be(10000), [1]) : [], .. Chunk("IEND")];
    }

    /// <summary>A class-named record: class, reference point in mils, zeros, its object path.</summary>
    static byte[] Record(string cls, int x, int y, string path) =>
        [255, 255, 0, 0, (byte)cls.Length, 0, .. Encoding.Latin1.GetBytes(cls), .. I32(x), .. I32(y), .. new byte[12], .. Str(path)];

    /// <summary>
    /// Four records whose order fixes the indexes the theory checks: a fixed text, a box, a
    /// field-bound text and a Code39 barcode. Positions and sizes are in mils, 0.0254 mm each.
    /// </summary>
    static byte[] Container() =>
    [
        // text: its value string, then the text block marker with 12 zeros, 0 and 500
        .. Record("Text", 1000, 500, "Root.Text"), .. new byte[8], .. Str("Hello"), .. new byte[8],
        0, 0, 255, 255, 255, 255, 255, 255, 255, 255, .. new byte[16], .. I32(0), .. I32(500), .. new byte[300],
        // box: the geometry marker, then height and width in mils and the float 1.0
        .. Record("Shape", 200, 300, "Root.Box"), .. new byte[8], .. Convert.FromHexString("8be69ce282d62b46963519dc91a038"),
        .. I32(400), .. I32(800), 0, 0, 128, 63, .. new byte[200],
        // a text bound to a field written without "DB."
        .. Record("Text", 1000, 500, "Root.Sku"), .. new byte[8], .. Str("Field:SKU"), .. new byte[8],
        0, 0, 255, 255, 255, 255, 255, 255, 255, 255, .. new byte[16], .. I32(0), .. I32(500), .. new byte[300],
        // a class-named record, then a barcode of that class written with its tag (0x8000 | index 7):
        // value, extent marker, width and height in mils; the file ends 4 bytes after one more marker
        .. Record("Code39", 200, 300, "Root.Code"), 7, 128, .. I32(200), .. I32(300), .. new byte[12], .. Str("Root.Code"),
        .. Str("12345"), 0, 0, 255, 255, 255, 255, 255, 255, 255, 255, .. I32(800), 0, 0, .. I32(200), .. new byte[4],
        0, 0, 255, 255, 255, 255, 255, 255, 255, 255, .. new byte[4],
    ];

    string Write(bool phys)
    {
        var packed = new MemoryStream();
        // leaveOpen keeps packed usable, and the using block must end before ToArray so the
        // compressor flushes its last bytes.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(Container());
        byte[] render = Png(phys), mask = Png(false);
        // The title string inside the file is "Label", yet the theory expects "shelf", the file's
        // name.
        byte[] file = [.. Magic, .. Str("Label"), 255, 254, 255, 0, 0, 0, 0, 0,
            .. I32(render.Length), .. render, 0, 0, 0, 0, .. I32(mask.Length), .. mask, 0, 1, .. packed.ToArray()];
        var path = Path.Combine(_dir, "shelf.btw");
        File.WriteAllBytes(path, file);
        return path;
    }

    /// <summary>
    /// With pHYs the size comes from the render PNG; without it the PNG gives no physical size, and
    /// the test expects 45.08 x 17.78 mm.
    /// </summary>
    [Theory]
    [InlineData(true, 60, 30)]
    [InlineData(false, 45.08, 17.78)]
    public void ImportRecoversObjectsBackgroundSizeAndNotes(bool phys, double width, double height)
    {
        var path = Write(phys);
        Assert.True(BtwImporter.IsBtw(path));
        var doc = BtwImporter.Import(path);

        Assert.Equal("shelf", doc.Title);
        Assert.Equal(Convert.ToBase64String(Png(phys)), doc.BackgroundImageBase64);
        Assert.False(doc.ShowBackgroundInOutput);
        var text = Assert.IsType<TextObject>(doc.Objects[0]);
        Assert.Equal("Hello", text.Data.Value);
        // 1000 and 500 mils times 0.0254 give 25.4 and 12.7 mm.
        Assert.Equal((25.4, 12.7), (text.X, text.Y));
        var box = Assert.IsType<BoxObject>(doc.Objects[1]);
        // The container writes height 400 before width 800; in millimetres 200 becomes 5.08, 300
        // becomes 7.62, 800 becomes 20.32 and 400 becomes 10.16.
        Assert.Equal((5.08, 7.62, 20.32, 10.16), (box.X, box.Y, box.Width, box.Height));
        Assert.Equal("SKU", Assert.IsType<TextObject>(doc.Objects[2]).Data.FieldName);
        Assert.Equal(BarcodeSymbology.Code39, Assert.IsType<BarcodeObject>(doc.Objects[3]).Symbology);
        Assert.Equal((width, height), (doc.LabelWidth, doc.LabelHeight));
        Assert.Contains("shelf.btw", doc.ImportNotes);
        Assert.Contains("4 objects recovered", doc.ImportNotes);
    }

    [Fact]
    public void OtherFilesAreNotBtw()
    {
        var lbl = Path.Combine(_dir, "a.lbl");
        new LabelDocument().Save(lbl);
        Assert.False(BtwImporter.IsBtw(lbl));
        Assert.Throws<InvalidDataException>(() => BtwImporter.Import(lbl));

        var cut = Path.Combine(_dir, "cut.btw");
        // The 60 bytes are the 26-byte signature, the 14-byte title string, 8 bytes, the 4-byte
        // length and the first 8 bytes of the render PNG, so the file breaks off inside the image.
        File.WriteAllBytes(cut, File.ReadAllBytes(Write(true))[..60]);
        Assert.Throws<InvalidDataException>(() => BtwImporter.Import(cut));
    }

    /// <summary>
    /// The names differ in case, spaces, hyphens and prefixes; an empty name falls back to Code128.
    /// </summary>
    [Theory]
    [InlineData("BcQRCode", BarcodeSymbology.QRCode)]
    [InlineData("Data Matrix", BarcodeSymbology.DataMatrix)]
    [InlineData("pdf-417", BarcodeSymbology.PDF417)]
    [InlineData("Aztec", BarcodeSymbology.Aztec)]
    [InlineData("JAN-13", BarcodeSymbology.EAN13)]
    [InlineData("EAN8", BarcodeSymbology.EAN8)]
    [InlineData("UPC-A", BarcodeSymbology.UPCA)]
    [InlineData("upce", BarcodeSymbology.UPCE)]
    [InlineData("Interleaved 2 of 5", BarcodeSymbology.ITF)]
    [InlineData("Codabar", BarcodeSymbology.Codabar)]
    [InlineData("Code 93", BarcodeSymbology.Code93)]
    [InlineData("Code39", BarcodeSymbology.Code39)]
    [InlineData("Code 128", BarcodeSymbology.Code128)]
    [InlineData("", BarcodeSymbology.Code128)]
    public void ClassNamesMapToSymbologies(string name, BarcodeSymbology expected) =>
        Assert.Equal(expected, BtwImporter.MapSymbologyName(name));
}

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BarcodeLabelMaker.Models;

namespace BarcodeLabelMaker.Import;

/// <summary>
/// Reads a Btw label file: the magic, a metadata header, a render of the label and a mask of its
/// used area as PNGs, then the object container that BtwObjectParser decodes.
/// </summary>
public static class BtwImporter
{
    private static readonly byte[] Magic = Convert.FromHexString("0D0A4261722054656E64657220466F726D61742046696C650D0A");
    private static readonly byte[] EmptyString = { 255, 254, 255, 0 };

    public static bool IsBtw(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[Magic.Length];
            // Files shorter than the magic, or files that cannot be read, are reported as not Btw.
            return fs.ReadAtLeast(head, head.Length, false) == head.Length && head.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    public static LabelDocument Import(string path)
    {
        byte[] c = File.ReadAllBytes(path);
        if (c.Length < Magic.Length || !c.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("This is not a Btw label file.");
        // The header of metadata strings ends with the first empty string.
        int header = c.AsSpan(Magic.Length).IndexOf(EmptyString);
        if (header < 0) throw new InvalidDataException("The label file's header is damaged.");
        int pos = Padded(c, Magic.Length + header + EmptyString.Length);
        byte[] render = Blob(c, ref pos);
        Blob(c, ref pos);   // mask of the used area, not needed

        byte[] container;
        try
        {
            if (pos + 2 <= c.Length && c[pos] == 0 && c[pos + 1] == 1)
            {
                using var z = new ZLibStream(new MemoryStream(c, pos + 2, c.Length - pos - 2), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                z.CopyTo(ms);
                container = ms.ToArray();
            }
            else container = c[pos..];
        }
        catch (Exception ex) { throw new InvalidDataException("The label file's objects cannot be read: " + ex.Message, ex); }

        var doc = new LabelDocument
        {
            Title = Path.GetFileNameWithoutExtension(path),
            BackgroundImageBase64 = Convert.ToBase64String(render),
        };
        var notes = new StringBuilder();
        notes.AppendLine("Imported from " + Path.GetFileName(path) + ".");
        BtwObjectParser.Populate(container, doc, notes);

        var size = PngSizeMm(render);
        if (size is not null)
        {
            (doc.LabelWidth, doc.LabelHeight) = size.Value;
            notes.AppendLine("Label size taken from the label render and its resolution.");
        }
        else if (doc.Objects.Count > 0)
        {
            doc.LabelWidth = Math.Round(doc.Objects.Max(o => o.X + o.Width), 2);
            doc.LabelHeight = Math.Round(doc.Objects.Max(o => o.Y + o.Height), 2);
            notes.AppendLine("Label size taken from the extent of the recovered objects; check it in Label Setup.");
        }
        else notes.AppendLine("Label size unknown; the default size is used.");
        notes.AppendLine("The label render is kept as the background (View > Remove imported background).");
        doc.ImportNotes = notes.ToString();
        return doc;
    }

    /// <summary>Skips zero padding in 4-byte words.</summary>
    private static int Padded(byte[] c, int pos)
    {
        while (pos + 4 <= c.Length && BitConverter.ToInt32(c, pos) == 0) pos += 4;
        return pos;
    }

    /// <summary>A 4-byte little-endian length, that many bytes, then padding.</summary>
    private static byte[] Blob(byte[] c, ref int pos)
    {
        int len = pos + 4 <= c.Length ? BitConverter.ToInt32(c, pos) : -1;
        if (len < 0 || len > c.Length - pos - 4) throw new InvalidDataException("The label file's images are damaged.");
        var blob = c[(pos + 4)..(pos + 4 + len)];
        pos = Padded(c, pos + 4 + len);
        return blob;
    }

    /// <summary>The PNG's pixel size (IHDR) at its resolution (pHYs in pixels per metre), or null
    /// when it carries no resolution.</summary>
    private static (double W, double H)? PngSizeMm(byte[] png)
    {
        // Chunks start after the 8-byte signature: a big-endian length, the type, data and a CRC.
        for (int i = 8, len; i + 8 <= png.Length; i += 12 + len)
        {
            len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i));
            if (len < 0 || len > png.Length - i - 8) return null;
            if (Encoding.ASCII.GetString(png, i + 4, 4) != "pHYs" || len < 9) continue;
            double ppmX = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(i + 8));
            double ppmY = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(i + 12));
            if (png[i + 16] != 1 || ppmX == 0 || ppmY == 0 || png.Length < 24) return null;
            double w = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)), h = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20));
            return (Math.Round(w / ppmX * 1000, 2), Math.Round(h / ppmY * 1000, 2));
        }
        return null;
    }

    private static readonly (string[] Names, BarcodeSymbology Sym)[] Symbologies =
    {
        (new[] { "QR" }, BarcodeSymbology.QRCode),
        (new[] { "DATAMATRIX" }, BarcodeSymbology.DataMatrix),
        (new[] { "PDF417" }, BarcodeSymbology.PDF417),
        (new[] { "AZTEC" }, BarcodeSymbology.Aztec),
        (new[] { "EAN13", "JAN13" }, BarcodeSymbology.EAN13),
        (new[] { "EAN8", "JAN8" }, BarcodeSymbology.EAN8),
        (new[] { "UPCA" }, BarcodeSymbology.UPCA),
        (new[] { "UPCE" }, BarcodeSymbology.UPCE),
        (new[] { "ITF", "INTERLEAVED", "2OF5" }, BarcodeSymbology.ITF),
        (new[] { "CODABAR" }, BarcodeSymbology.Codabar),
        (new[] { "93" }, BarcodeSymbology.Code93),
        (new[] { "39" }, BarcodeSymbology.Code39),
    };

    /// <summary>A barcode class name to a symbology; 2D names and longer names are tried first,
    /// and anything unknown is Code128.</summary>
    public static BarcodeSymbology MapSymbologyName(string name)
    {
        var n = string.Concat(name.Where(char.IsLetterOrDigit)).ToUpperInvariant();
        foreach (var (names, sym) in Symbologies)
            if (names.Any(n.Contains)) return sym;
        return BarcodeSymbology.Code128;
    }
}

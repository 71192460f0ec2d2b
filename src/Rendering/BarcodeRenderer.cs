/*
 * Turns a payload string into a cropped grid of dark and light modules by way of ZXing.Net, with
 * one symbology enum that maps to a ZXing format. Encode builds the writer hints, then trims the
 * writer's matrix down to the box around its dark modules. For linear symbologies it keeps a
 * single row, which the label renderer stretches into full-height bars. Any failure comes back as
 * a 1×1 blank grid with an error message rather than as an exception. SampleData supplies a
 * default payload for each symbology.
 */
using System.Collections.Generic;
using BarcodeLabelMaker.Models;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace BarcodeLabelMaker.Rendering;

// Encodes payloads via ZXing.Net, and decides how each symbology is laid out on the label.

public static class BarcodeRenderer
{
    /// <summary>A small encoded bitmap: bit-matrix model (2D or 1-row-of-modules). Columns/Rows are the
    /// size of the ENCODED symbol (e.g. to compute aspect for fit calculations).</summary>
    public record Encoded(bool[,] Modules, int Columns, int Rows, bool Is2D, string? Error);

    /// <summary>
    /// True for the four matrix symbologies; this flag decides whether Encode keeps every row and
    /// whether the renderer lays modules out as square cells or as stretched bars.
    /// </summary>
    public static bool Is2D(BarcodeSymbology s) => s is BarcodeSymbology.QRCode or BarcodeSymbology.DataMatrix
        or BarcodeSymbology.PDF417 or BarcodeSymbology.Aztec;

    /// <summary>
    /// Any symbology not listed here falls back to Code 128.
    /// </summary>
    private static BarcodeFormat Format(BarcodeSymbology s) => s switch
    {
        BarcodeSymbology.Code128  => BarcodeFormat.CODE_128,
        BarcodeSymbology.Code39   => BarcodeFormat.CODE_39,
        BarcodeSymbology.Code93   => BarcodeFormat.CODE_93,
        BarcodeSymbology.EAN13    => BarcodeFormat.EAN_13,
        BarcodeSymbology.EAN8     => BarcodeFormat.EAN_8,
        BarcodeSymbology.UPCA     => BarcodeFormat.UPC_A,
        BarcodeSymbology.UPCE     => BarcodeFormat.UPC_E,
        BarcodeSymbology.ITF      => BarcodeFormat.ITF,
        BarcodeSymbology.Codabar  => BarcodeFormat.CODABAR,
        BarcodeSymbology.QRCode   => BarcodeFormat.QR_CODE,
        BarcodeSymbology.DataMatrix => BarcodeFormat.DATA_MATRIX,
        BarcodeSymbology.PDF417   => BarcodeFormat.PDF_417,
        BarcodeSymbology.Aztec    => BarcodeFormat.AZTEC,
        _ => BarcodeFormat.CODE_128,
    };

    public static Encoded Encode(BarcodeSymbology sym, string data)
    {
        // Null or empty input becomes one space, so the writer always has something to encode.
        if (string.IsNullOrEmpty(data)) data = " ";
        try
        {
            // A zero margin leaves no quiet zone in the matrix; the renderer adds its own from
            // QuietZoneMm.
            var hints = new Dictionary<EncodeHintType, object>
            {
                { EncodeHintType.MARGIN, 0 },
                { EncodeHintType.PURE_BARCODE, true },
            };
            if (sym == BarcodeSymbology.QRCode)
            {
                hints[EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M;
                hints[EncodeHintType.CHARACTER_SET]    = "UTF-8";
            }
            if (sym == BarcodeSymbology.PDF417)
                hints[EncodeHintType.PDF417_COMPACT] = false;

            // The requested size of 1×1 is below any real symbol, so the writer produces its own
            // natural size, about one cell per module.
            var matrix = new MultiFormatWriter().encode(data, Format(sym), 1, 1, hints);

            // Find the tight bounding box of the black modules.
            int left = matrix.Width, right = -1, top = matrix.Height, bottom = -1;
            // The scan keeps the extreme coordinates of dark cells, for example dark cells
            // spanning x=3..12 give left=3, right=12.
            for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                if (matrix[x, y])
                {
                    if (x < left)   left = x;
                    if (x > right)  right = x;
                    if (y < top)    top = y;
                    if (y > bottom) bottom = y;
                }
            // right stays -1 only when no dark cell was found, which is reported as the error
            // "empty".
            if (right < 0) return new Encoded(new bool[1, 1], 1, 1, Is2D(sym), "empty");

            int w = right - left + 1;
            // A linear symbol keeps only the top row of the box, so the renderer reads every bar
            // from row 0.
            int h = Is2D(sym) ? bottom - top + 1 : 1;
            var modules = new bool[w, h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                modules[x, y] = matrix[left + x, top + y];

            return new Encoded(modules, w, h, Is2D(sym), null);
        }
        catch (System.Exception ex)
        {
            // Encoder exceptions, such as a bad length or bad characters for the symbology, become
            // Error text so the caller can draw a placeholder.
            return new Encoded(new bool[1, 1], 1, 1, Is2D(sym), ex.Message);
        }
    }

    /// <summary>
    /// Code 128, Code 93 and any other unlisted symbology share the default payload.
    /// </summary>
    public static string SampleData(BarcodeSymbology s) => s switch
    {
        BarcodeSymbology.EAN13  => "4006381333931",
        BarcodeSymbology.EAN8   => "96385074",
        BarcodeSymbology.UPCA   => "036000291452",
        BarcodeSymbology.UPCE   => "01234565",
        BarcodeSymbology.ITF    => "12345678901231",
        BarcodeSymbology.Codabar=> "A12345B",
        BarcodeSymbology.Code39 => "CODE39",
        BarcodeSymbology.QRCode => "https://example.com",
        BarcodeSymbology.DataMatrix => "DATAMATRIX 123",
        BarcodeSymbology.PDF417 => "PDF417 sample",
        BarcodeSymbology.Aztec  => "AZTEC 123",
        _ => "12345678",
    };
}

/*
 * Checks that BarcodeRenderer.Encode returns a module grid or an error, and that
 * TextLayout.Arrange wraps and shrinks text using the measuring function passed to it.
 */
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;
using Xunit;

namespace BarcodeLabelMaker.Tests;

public class RenderingTests
{
    [Fact]
    public void BarcodesEncodeToModulesOrReportAnError()
    {
        var linear = BarcodeRenderer.Encode(BarcodeSymbology.Code128, "ABC123");
        Assert.Null(linear.Error);
        Assert.False(linear.Is2D);
        Assert.Equal(1, linear.Rows);
        Assert.True(linear.Columns > 40);

        var qr = BarcodeRenderer.Encode(BarcodeSymbology.QRCode, "https://example.com");
        Assert.True(qr.Is2D);
        Assert.Equal(qr.Columns, qr.Rows);
        Assert.True(qr.Modules[0, 0]);

        // EAN-13 takes only digits, so letters give an Error instead of an exception.
        Assert.NotNull(BarcodeRenderer.Encode(BarcodeSymbology.EAN13, "ABC").Error);
    }

    /// <summary>Every character is 1 mm wide per point, and a line is 1 mm high per point.</summary>
    static (double, double) Measure(string s, double pt) => (s.Length * pt, pt);

    [Fact]
    public void TextWrapsAtWordsBreaksLongWordsAndAutoFitShrinks()
    {
        // After the text come width and height in mm, size in points, wrap and auto-fit. At 1 pt
        // "aa bb cc" is 8 mm, so it breaks after "aa bb" at 5 mm.
        Assert.Equal(new[] { "aa bb", "cc" }, TextLayout.Arrange("aa bb cc", 5, 10, 1, true, false, Measure).Lines);
        Assert.Equal(new[] { "abcd", "efgh", "ij x" }, TextLayout.Arrange("abcdefghij x", 4, 10, 1, true, false, Measure).Lines);
        Assert.Equal(new[] { "x", "abcd", "efgh", "ij" }, TextLayout.Arrange("x abcdefghij", 4, 10, 1, true, false, Measure).Lines);
        Assert.Equal(new[] { "aa bb cc" }, TextLayout.Arrange("aa bb cc", 5, 10, 1, false, false, Measure).Lines);

        // At 10 pt "abcd" is 40 mm and fits 10 mm only at 2.5 pt or less; 2 pt is the floor even
        // when nothing fits.
        var fit = TextLayout.Arrange("abcd", 10, 10, 10, false, true, Measure);
        Assert.InRange(fit.SizePt, 2, 2.5);
        Assert.Equal(2, TextLayout.Arrange("abcd", 1, 1, 10, false, true, Measure).SizePt);
    }
}

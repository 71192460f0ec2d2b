/*
 * Converts image bytes to PNG and decodes PNG bytes into a frozen WPF bitmap. Both methods swallow
 * decoding errors: ToPng hands back the input unchanged, and Decode returns null.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace BarcodeLabelMaker.Rendering;

public static class ImageHelper
{
    /// <summary>Accepts png/jpg/bmp/gif/tiff and returns a PNG byte[] (Windows decodes all of these).</summary>
    public static byte[] ToPng(byte[] any)
    {
        try
        {
            using var ms = new MemoryStream(any);
            // OnLoad decodes the whole image while the stream is still open, before the using
            // disposes it.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            // A PNG input is returned as is, but only after it has decoded, so the input is
            // checked without being re-encoded.
            if (decoder is PngBitmapDecoder) return any;
            var enc = new PngBitmapEncoder();
            // Only the first frame is kept, so a multi-frame GIF or TIFF turns into a single
            // image.
            enc.Frames.Add(BitmapFrame.Create(frame));
            using var outMs = new MemoryStream();
            enc.Save(outMs);
            return outMs.ToArray();
        }
        catch { return any; }
    }

    public static BitmapImage? Decode(byte[] png)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the stream fully at EndInit, so the bitmap does not keep reading the
            // MemoryStream later.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(png);
            bi.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that built it.
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }
}

namespace BarcodeLabelMaker.Rendering;

/// <summary>
/// Fit to box text layout, shared by every render target. Lines wrap only when wrapping
/// is requested; auto-fit shrinks the size until the text fits. Measurement goes through
/// the surface, so the measurement type stays with the renderer while the decision logic
/// lives once here.
/// </summary>
public static class TextLayout
{
    public record Layout(List<string> Lines, double SizePt, double LineHeightMm);

    public static Layout Arrange(string text, double boxW, double boxH, double sizePt,
        bool wrap, bool autoFit, Func<string, double, (double w, double h)> measure)
    {
        text ??= "";
        // The start size is kept at least 1 pt, and auto-fit never shrinks below 2 pt.
        double size = Math.Max(1, sizePt);
        // Each pass shrinks by 8 percent, for example 20 → 18.4 → 16.9. The 40-pass cap bounds the
        // work when 2 pt is never reached.
        for (int pass = 0; pass < 40; pass++)
        {
            var lines = Wrap(text, boxW, size, wrap, measure);
            // Line height is taken from "Hg" so it covers ascenders and descenders whatever the
            // text is.
            double lineH = measure("Hg", size).h;
            double total = lineH * lines.Count;
            double width = lines.Count == 0 ? 0 : lines.Max(l => measure(l, size).w);
            // A 0.01 mm tolerance absorbs rounding so text that exactly fills the box counts as
            // fitting.
            bool fits = total <= boxH + 0.01 && width <= boxW + 0.01;
            if (!autoFit || fits || size <= 2) return new Layout(lines, size, lineH);
            size = Math.Max(2, size * 0.92);
        }
        return new Layout(Wrap(text, boxW, size, wrap, measure), size,
            measure("Hg", size).h);
    }

    public static List<string> Wrap(string text, double boxW, double size, bool wrap,
        Func<string, double, (double w, double h)> measure)
    {
        var lines = new List<string>();
        // Windows line endings are normalised first, so every paragraph break is one split.
        foreach (var block in text.Replace("\r\n", "\n").Split('\n'))
        {
            // an unwrapped or fitting paragraph stays one line
            if (!wrap || measure(block, size).w <= boxW) { lines.Add(block); continue; }
            var cur = "";
            foreach (var word in block.Split(' '))
            {
                var trial = cur.Length == 0 ? word : cur + " " + word;
                // A word that does not fit after others starts a new line of its own.
                if (cur.Length > 0 && measure(trial, size).w > boxW) { lines.Add(cur); cur = ""; trial = word; }
                if (measure(trial, size).w > boxW)
                {
                    // hard break a word wider than the box
                    var piece = "";
                    foreach (var ch in trial)
                    {
                        // At least one character is kept per line, so a box narrower than one
                        // glyph still terminates.
                        if (measure(piece + ch, size).w > boxW && piece.Length > 0)
                        { lines.Add(piece); piece = ""; }
                        piece += ch;
                    }
                    // The last partial piece carries on as the current line so following words
                    // can join it.
                    cur = piece;
                }
                else cur = trial;
            }
            // Every paragraph adds at least one line, so an empty paragraph keeps its blank line.
            lines.Add(cur);
        }
        return lines;
    }
}

/*
 * Reads a Btw label file as raw bytes, finds object records by matching byte layouts, and turns
 * the ones it can recognise into lines, boxes, texts and 1D or 2D barcodes on a LabelDocument.
 * Populate drives the whole path: FindRecords locates records and sets their bounds, Classify
 * probes each record's bytes for geometry, text and font data, Place turns a reference point into
 * a top-left position in millimetres, and SetBarcodeData fills barcode content. Rec objects are
 * shared, mutable state: FindRecords must set Off, End, SubEnd and NamePos before Classify reads
 * them. Positions and sizes in the file are in mils and are converted with Mm.
 */
using System.Text;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;

namespace BarcodeLabelMaker.Import;

/// <summary>Decodes the object records of a Btw label file.</summary>
public static class BtwObjectParser
{
    /// <summary>
    /// One candidate object record. Off, End, SubEnd and NamePos are byte offsets into the file; X
    /// and Y are the reference point in mils.
    /// </summary>
    public sealed class Rec
    {
        public int Off, End, SubEnd, X, Y, NamePos;
        /// <summary>
        /// Stays -1 for a record that starts with a class name until FindRecords gives it a map
        /// tag.
        /// </summary>
        public int Tag = -1;
        public string Name = "", Type = "unknown", Value = "";
        /// <summary>
        /// These defaults remain when Classify finds no font block.
        /// </summary>
        public double Pt = 10, Esc;             // point size, escapement (degrees)
        public string Face = "Arial";
        public bool Bold, Italic, Underline;
        public string? Cls;
        /// <summary>
        /// Place reads this as column Ref % 3 and row Ref / 3.
        /// </summary>
        public int Ref;                         // anchor of the reference point (0..8)
        public string? Field;
        /// <summary>
        /// Size is the edge of a square 2D barcode, in mils.
        /// </summary>
        public int W, H, X1, Y1, X2, Y2, Thick, Radius, Size;  // box / line / 2D-barcode geometry
    }

    /// <summary>
    /// Worked example: 1000 mils gives 25.4 mm, and 394 mils gives 10.0076, rounded to 10.01.
    /// </summary>
    private static double Mm(int mils) => Math.Round(mils * 25.4 / 1000, 2);

    /// <summary>
    /// An out-of-range read returns int.MinValue, which fails every range test below, so callers
    /// need no separate bounds check.
    /// </summary>
    private static int I32(byte[] c, int i) => i < 0 || i + 4 > c.Length ? int.MinValue : BitConverter.ToInt32(c, i);
    private static int U16(byte[] c, int i) => i < 0 || i + 2 > c.Length ? -1 : BitConverter.ToUInt16(c, i);

    /// <summary>
    /// Reads a length-prefixed UTF-16 string that follows a three-byte marker and returns its text
    /// with the offset just past it. Example: a count byte of 3 gives 6 text bytes at i+4 and End =
    /// i+10.
    /// </summary>
    private static (string Text, int End)? RStr(byte[] c, int i)
    {
        if (i < 0 || i + 4 > c.Length || c[i] != 255 || c[i + 1] != 254 || c[i + 2] != 255) return null;
        int n = c[i + 3], o = 4;
        // A count byte of 255 means the real character count follows as a 16-bit value, and the
        // text starts two bytes later.
        if (n == 255)
        {
            if (i + 6 > c.Length) return null;
            n = U16(c, i + 4); o = 6;
        }
        if (i + o + 2 * n > c.Length) return null;
        try { return (Encoding.Unicode.GetString(c, i + o, 2 * n), i + o + 2 * n); }
        catch { return null; }
    }

    /// <summary>
    /// Lists every marked string that starts in [a, b). After a miss the scan moves one byte. After
    /// a hit it jumps past the string, so bytes inside a string are never read as a new one.
    /// </summary>
    private static List<(int Pos, string S)> Strings(byte[] c, int a, int b)
    {
        var list = new List<(int, string)>();
        for (int i = a; i < Math.Min(c.Length - 4, b);)
        {
            var r = RStr(c, i);
            if (r is null) { i++; continue; }
            list.Add((i, r.Value.Text)); i = r.Value.End;
        }
        return list;
    }

    /// <summary>
    /// Plain byte search. The first match starting between start and the clamped end is returned;
    /// -1 means no match.
    /// </summary>
    private static int Find(byte[] c, byte[] pat, int start, int end)
    {
        end = Math.Min(end, c.Length - pat.Length);
        for (int i = Math.Max(0, start); i <= end; i++)
        {
            int k = 0;
            while (k < pat.Length && c[i + k] == pat[k]) k++;
            if (k == pat.Length) return i;
        }
        return -1;
    }

    /// <summary>Walk the file and return every object record found.</summary>
    public static List<Rec> FindRecords(byte[] c)
    {
        var recs = new List<Rec>();
        // Map indices start at 1. Worked example: the first class record gets tag 0x8001 and
        // mapCount becomes 3; a later record tagged 0x8001 moves it to 4; the next new class then
        // gets 0x8004.
        int i = 0, mapCount = 1;
        // Candidates are tried at every byte offset. The 40-byte margin keeps header reads inside
        // the array.
        while (i < c.Length - 40)
        {
            string? cls = null; int tag = -1, np;
            // A header starts either with 255,255, two skipped bytes, a 16-bit length and a
            // Latin-1 class name, or with a bare 16-bit tag.
            if (c[i] == 255 && c[i + 1] == 255)
            {
                int len = U16(c, i + 4);
                // The 4–40 length bound rejects 255,255 pairs that occur by chance in other data.
                if (len is < 4 or > 40 || i + 6 + len > c.Length) { i++; continue; }
                cls = Encoding.Latin1.GetString(c, i + 6, len); np = i + 6 + len;
            }
            else { tag = U16(c, i); np = i + 2; }
            if (np + 20 > c.Length) break;
            int x = I32(c, np), y = I32(c, np + 4);
            // A real header holds X and Y in range, two zero ints and a 0/1 flag. Any mismatch
            // moves the scan on by one byte.
            if (x is <= -50000 or >= 500000 || y is <= -50000 or >= 500000
                || I32(c, np + 8) != 0 || I32(c, np + 12) != 0
                || I32(c, np + 16) is not (0 or 1))
            { i++; continue; }
            var nm = RStr(c, np + 20);
            if (nm is null) { i++; continue; }
            string name = nm.Value.Text;
            bool ok = name.StartsWith("Root.") || name.EndsWith("Options")
                      || name is "DataSource" or "Picture" or "Dialog Control" or "TextTransforms";
            if (!ok) { i++; continue; }

            var r = new Rec { Off = i, Cls = cls, Tag = tag, X = x, Y = y, NamePos = nm.Value.End };
            // A display name is looked for within 40 bytes after the record name. It sits behind
            // the byte pattern 0, 1, anchor (0..8), 0 and is read 24 bytes on, or else 20 bytes
            // on.
            for (int j = nm.Value.End; j < nm.Value.End + 40 && j + 4 < c.Length; j++)
                if (c[j] == 0 && c[j + 1] == 1 && c[j + 3] == 0 && c[j + 2] <= 8)
                {
                    r.Ref = c[j + 2];
                    var val = RStr(c, j + 24) ?? RStr(c, j + 20);
                    if (val is not null) { r.Name = val.Value.Text; r.NamePos = val.Value.End; }
                    break;
                }
            // Object map: a new class takes the next index and its object the one after, and a
            // record of a known class (tag 0x8000 | class index) takes one. A class-named record
            // carries the tag that later records of its class are written with.
            if (cls is not null) { r.Tag = 0x8000 | mapCount; mapCount += 2; }
            else if (tag >= 0x8000) mapCount++;
            recs.Add(r);
            // The scan resumes at the record's name string, not past it.
            i = np + 20;
        }
        // Record bounds: the next record (any class) or the next designer-created label object.
        for (int k = 0; k < recs.Count; k++)
        {
            recs[k].End = c.Length;
            // Records are appended in rising offset order, so SubEnd is never past End.
            recs[k].SubEnd = k + 1 < recs.Count ? recs[k + 1].Off : c.Length;
            for (int m = k + 1; m < recs.Count; m++)
                if (recs[m].Cls is not null || recs[m].Tag >= 0x8000)
                { recs[k].End = recs[m].Off; break; }
        }
        // Records with small tags are kept only to cut the bounds of the others; only class-named
        // or 0x8000-tagged records are returned.
        return recs.Where(r => r.Cls is not null || r.Tag >= 0x8000).ToList();
    }

    /// <summary>Layout/auxiliary strings that are not real content.</summary>
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    { "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", "(???) ???-????", "(999) 000-0000;0;_",
      "(___) ___-____", "0123456789ABC", "_", "Screen Data", "DataSource" };

    /// <summary>
    /// Drops empty strings, the fixed noise strings, "Root." paths and strings starting with
    /// "&lt;".
    /// </summary>
    private static bool IsValueString(string s) =>
        s.Length > 0 && !Noise.Contains(s) && !s.StartsWith("Root.") && !s.StartsWith("<");

    /// <summary>
    /// Tests layouts in a fixed order: line or box, then text, then 1D barcode, then 2D barcode.
    /// The first match sets Type and returns. If none matches, Type stays "unknown", and Populate
    /// may still give the record a type by its tag.
    /// </summary>
    public static void Classify(byte[] c, Rec r)
    {
        int end = r.End;

        // ---- Box / Line: geometry in mils ----
        int gi = Find(c, Guid, r.NamePos, Math.Min(end, r.NamePos + 200));
        // The geometry marker is searched only in the 200 bytes after the name, and only up to
        // End.
        if (gi > 0)
        {
            // Six byte offsets after the marker are tried, because the geometry block's start
            // varies.
            for (int g = gi + 15; g < gi + 21; g++)
            {
                int size = I32(c, g), x1 = I32(c, g + 4), y1 = I32(c, g + 8), x2 = I32(c, g + 12),
                    y2 = I32(c, g + 16), thick = I32(c, g + 24);
                // A line's endpoint midpoint must lie within 40 mils of the record point. Example:
                // x1=100 and x2=1100 give 600, so X must be between 561 and 639.
                if (size > 10 && size < 20000 && x1 > -2000 && x1 < 20000 && y1 > -2000 && y1 < 20000
                    && Math.Abs((x1 + x2) / 2 - r.X) < 40 && Math.Abs((y1 + y2) / 2 - r.Y) < 40
                    && thick is > 0 and < 200)
                {
                    r.Type = "line";
                    r.X1 = x1; r.Y1 = y1; r.X2 = x2; r.Y2 = y2; r.Thick = thick;
                    return;
                }
                // A box reuses the same slots: width from x1 and height from size. It also needs a
                // fixed four-byte pattern between 8 and 40 bytes after g.
                int width = x1, height = size;
                if (height is > 20 and < 20000 && width is > 20 and < 20000 && Find(c, new byte[] { 0, 0, 128, 63 }, g + 8, g + 40) >= 0)
                {
                    r.Type = "box"; r.W = width; r.H = height;
                    // The corner radius is the first pair of equal ints in 1..1999 followed by
                    // 255,255 within 120 bytes. If no pair is found, Radius stays 0.
                    for (int v = g; v < Math.Min(end, g + 120); v++)
                    {
                        int rw = I32(c, v);
                        if (rw is > 0 and < 2000 && rw == I32(c, v + 4) && c[v + 8] == 255 && c[v + 9] == 255)
                        { r.Radius = rw; break; }
                    }
                    return;
                }
            }
        }

        // ---- Text: value, field binding, font ----
        int t = r.Off;
        bool zero;
        // Looks for the first Sig2 after Off that is followed by 12 zero bytes, int 0 at +26 and
        // 500 at +30. If none exists, t becomes -1 and the text branch is skipped.
        do
        {
            t = Find(c, Sig2, t + 1, end);
            if (t < 0) break;
            zero = true;
            for (int k = 10; k < 22; k++) if (t + k >= c.Length || c[t + k] != 0) { zero = false; break; }
        } while (!zero || I32(c, t + 26) != 0 || I32(c, t + 30) != 500);
        if (t > 0)
        {
            r.Type = "text";
            // The text value is the last acceptable string between the name and the signature.
            var strs = Strings(c, r.NamePos, t).Where(s => IsValueString(s.S)).ToList();
            r.Value = strs.Count > 0 ? strs[^1].S : "";
            // Scans backward for a binding. Example: "Field: Name" yields "Name", and "X:
            // DB.Price" yields "Price".
            for (int s = strs.Count - 1; s >= 0; s--)
            {
                string vv = strs[s].S;
                if (vv.StartsWith("DB.") || vv.Contains(": DB.") || vv.StartsWith("Field:"))
                { r.Field = (vv.Contains("DB.") ? vv[(vv.IndexOf("DB.", StringComparison.Ordinal) + 3)..] : vv[6..]).Trim(); break; }
            }
            // Content padding → font face, point size, bold.
            for (int p = t + 80; p < Math.Min(end, t + 288) && p + 76 < c.Length; p++)
            {
                int wt = I32(c, p);
                if (wt % 100 != 0 || wt is < 100 or > 900 || c[p + 4] > 1 || c[p + 5] > 1 || c[p + 6] > 1) continue;
                string face = Encoding.Unicode.GetString(c, p + 12, 64).Split('\0')[0];
                if (face.Length < 2 || !face.All(ch => !char.IsControl(ch))) continue;
                int height = I32(c, p + 12 - 28), esc = I32(c, p + 12 - 20);
                r.Face = face;
                // Worked example: a height of -240 gives 12.0 pt and an escapement of 900 gives
                // 90°. A size under 2 pt falls back to 8.
                r.Pt = Math.Round(Math.Abs(height) / 20.0, 1);
                r.Esc = esc / 10.0;
                r.Bold = wt >= 600; r.Italic = c[p + 4] != 0; r.Underline = c[p + 5] != 0;
                if (r.Pt < 2) r.Pt = 8;
                break;
            }
            return;
        }

        // ---- 1D barcode: extent ----
        int p2 = r.NamePos;
        // Any Sig2 after the name may hold a 1D extent: width at +10 and height at +16, but only
        // when bytes 14 and 15 are zero. The loop stops when no Sig2 remains.
        do
        {
            p2 = Find(c, Sig2, p2 + 1, end);
            if (p2 < 0 || p2 + 24 > c.Length) break;
            int width = I32(c, p2 + 10);
            int height = c[p2 + 14] == 0 && c[p2 + 15] == 0 ? I32(c, p2 + 16) : 0;
            if (width > 50 && width < 20000 && height > 20 && height < 20000)
            {
                r.Type = "barcode1d"; r.W = width; r.H = height;
                var strs = Strings(c, r.NamePos, p2).Where(s => IsValueString(s.S)).ToList();
                r.Value = strs.Count > 0 ? strs[^1].S : "";
                return;
            }
        } while (true);

        // ---- 2D barcode: cell size ----
        if ((r.Cls ?? "").StartsWith("Bc") || r.Name.Contains('码') || r.Name.Contains("Barcode", StringComparison.OrdinalIgnoreCase))
        {
            r.Type = "barcode2d";
            int until = Math.Min(end, r.SubEnd);
            // Scans backward from the sub-record end. The cell size is the last int in 150..4000
            // that is followed by a zero int and preceded by an int in 0..63.
            for (int g = until - 8; g > r.NamePos; g--)
            {
                int v1 = I32(c, g);
                if (v1 is >= 150 and <= 4000 && I32(c, g + 4) == 0 && I32(c, g - 4) is >= 0 and < 64)
                { r.Size = v1; break; }
            }
            // 2D values must be longer than two characters.
            var strs = Strings(c, r.NamePos, until).Where(s => IsValueString(s.S) && s.S.Length > 2).ToList();
            if (Environment.GetEnvironmentVariable("BLM_DEBUG") == "1")
                Services.AppPaths.Log($"2D strings [{r.NamePos:x}..{until:x}]: " + string.Join(" | ", Strings(c, r.NamePos, until).Select(s => $"0x{s.Pos:x}:{s.S.Length}:{(s.S.Length > 12 ? s.S[..12] : s.S)}")));
            r.Value = strs.Count > 0 ? strs[^1].S : "";
        }
    }

    /// <summary>Recover the expression/name string that immediately precedes a record.</summary>
    private static string? NamedValueBefore(byte[] c, Rec r)
    {
        // Looks up to 6000 bytes before the record and returns the latest string that appears
        // twice in a row. Strings made only of capitals and underscores, or ending in " 1", are
        // skipped.
        var strs = Strings(c, Math.Max(0, r.Off - 6000), r.Off).Where(s => IsValueString(s.S)).ToList();
        for (int i = strs.Count - 1; i > 0; i--)
            if (strs[i].S == strs[i - 1].S && !System.Text.RegularExpressions.Regex.IsMatch(strs[i].S, "^[A-Z_]+$") && !strs[i].S.EndsWith(" 1"))
                return strs[i].S;
        return null;
    }

    /// <summary>
    /// All values are in millimetres, and Rot is in clockwise degrees.
    /// </summary>
    public record Placed(double X, double Y, double W, double H, double Rot);

    /// <summary>
    /// Geometry → top-left design position. <c>r.Ref</c> says where the reference point sits in
    /// the object's own rectangle (0..8: the Btw 3x3 anchor choice).
    /// </summary>
    public static Placed Place(Rec r, double w, double h, double rotCw)
    {
        // The corners are rotated about the reference point and averaged to get the centre; half
        // the size is then subtracted. Example: with Ref 4 (centre), w=20 and X=1000 mils, X
        // becomes 25.4−10=15.4 at any angle.
        double rx = Mm(r.X), ry = Mm(r.Y);
        int col = r.Ref % 3, row = r.Ref / 3;
        double refx = col switch { 0 => 0, 1 => w / 2, _ => w };
        double refy = row switch { 0 => 0, 1 => h / 2, _ => h };
        double ox = -refx, oy = -refy;
        double th = rotCw * Math.PI / 180;
        (double dx, double dy) Rot((double dx, double dy) p) =>
            (p.dx * Math.Cos(th) - p.dy * Math.Sin(th), p.dx * Math.Sin(th) + p.dy * Math.Cos(th));
        var corners = new[] { Rot((ox, oy)), Rot((ox + w, oy)), Rot((ox, oy + h)), Rot((ox + w, oy + h)) };
        double cx = rx + corners.Average(p => p.dx), cy = ry + corners.Average(p => p.dy);
        return new Placed(Math.Round(cx - w / 2, 2), Math.Round(cy - h / 2, 2), Math.Round(w, 2), Math.Round(h, 2), rotCw);
    }

    /// <summary>
    /// Sig2 is the marker shared by the text and 1D barcode searches.
    /// </summary>
    private static readonly byte[] Sig2 = { 0, 0, 255, 255, 255, 255, 255, 255, 255, 255 };
    private static readonly byte[] Guid = Convert.FromHexString("8be69ce282d62b46963519dc91a038");

    // ------------------------------------------------------------ writer

    /// <summary>Parse the file and add the recognised objects to <paramref name="doc"/>.</summary>
    public static int Populate(byte[] c, LabelDocument doc, StringBuilder notes)
    {
        var recs = FindRecords(c);
        var classById = new Dictionary<int, string>();
        int added = 0;
        foreach (var r in recs)
        {
            // Tag-only records at (0,0) are skipped without being classified.
            if (r.X == 0 && r.Y == 0 && r.Cls is null) continue;
            Classify(c, r);
            if (Environment.GetEnvironmentVariable("BLM_DEBUG") == "1")
                notes.AppendLine($"REC 0x{r.Off:x} end=0x{r.End:x} sub=0x{r.SubEnd:x} cls={r.Cls} tag=0x{r.Tag:x} ref={r.Ref} name={r.Name} ({r.X},{r.Y}) -> {r.Type} '{r.Value}' pt={r.Pt} esc={r.Esc} face={r.Face}");
            // An unclassified record takes the type of an earlier record with the same tag.
            // classById fills in file order, so later records cannot supply it.
            if (r.Type == "unknown" && r.Tag >= 0 && classById.TryGetValue(r.Tag, out string? prior)) r.Type = prior;
            if (r.Type == "unknown") continue;
            if (r.Tag >= 0) classById[r.Tag] = r.Type;

            // Barcode values the classifier could not place (multi-string barcodes).
            if (r.Type.StartsWith("barcode") && (r.Value.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(r.Value, "^[A-Z_]{4,}$")))
            {
                var named = NamedValueBefore(c, r);
                if (named is not null) r.Value = named;
            }

            LabelObject? o = null;
            switch (r.Type)
            {
                case "line":
                {
                    // Example for a horizontal line at y=10 with 0.5 mm thickness: Y becomes 9.75
                    // and Height 0.5, which centres the stroke on the line. Thickness is at least
                    // 0.2 mm.
                    double x1 = Mm(r.X1), y1 = Mm(r.Y1), x2 = Mm(r.X2), y2 = Mm(r.Y2);
                    double thick = Math.Max(0.2, Mm(r.Thick));
                    bool horiz = Math.Abs(y2 - y1) < 0.01, vert = Math.Abs(x2 - x1) < 0.01;
                    var lo = new LineObject
                    {
                        X = Math.Min(x1, x2) - (vert ? thick / 2 : 0),
                        Y = Math.Min(y1, y2) - (horiz ? thick / 2 : 0),
                        Width = Math.Max(Math.Abs(x2 - x1), thick), Height = Math.Max(Math.Abs(y2 - y1), thick),
                        ThicknessMm = Math.Round(thick, 2),
                    };
                    // Direction is 1 when both deltas share a sign and 2 otherwise; it is left
                    // unset for horizontal or vertical lines.
                    if (!horiz && !vert) lo.Direction = (x2 - x1) * (y2 - y1) > 0 ? 1 : 2;
                    o = lo;
                    break;
                }
                case "box":
                {
                    var p = Place(r, Mm(r.W), Mm(r.H), 0);
                    // The file radius is halved before use.
                    o = new BoxObject { X = p.X, Y = p.Y, Width = p.W, Height = p.H, ThicknessMm = 0.35, CornerRadiusMm = Math.Round(Mm(r.Radius) / 2, 2) };
                    break;
                }
                case "text":
                {
                    string txt = r.Value.Length > 0 ? r.Value : "Text";
                    // Btw escapement runs counter-clockwise; ours is clockwise.
                    double ang = (360 - r.Esc) % 360;
                    // Size is estimated: characters above 0x2E80 count 1 em and others 0.62.
                    // Example: "ABC" at 10 pt gives about 6.56 mm wide and 4.59 mm high.
                    double estW = txt.Sum(ch => ch > 0x2E80 ? 1.0 : 0.62) * r.Pt / 72 * 25.4;
                    double estH = r.Pt * 1.3 / 72 * 25.4;
                    var p = Place(r, estW, estH, ang);
                    var to = new TextObject
                    {
                        X = p.X, Y = p.Y, Width = p.W, Height = p.H, Rotation = ang,
                        FontFamily = r.Face, FontSizePt = r.Pt, Bold = r.Bold, Italic = r.Italic, Underline = r.Underline,
                        Align = (r.Ref % 3) switch { 1 => TextAlign.Center, 2 => TextAlign.Right, _ => TextAlign.Left },
                        VerticalAlign = (r.Ref / 3) switch { 1 => VAlign.Middle, 2 => VAlign.Bottom, _ => VAlign.Top },
                        WordWrap = false,
                    };
                    if (r.Field is not null)
                    {
                        to.Data.Kind = BindingKind.DatabaseField; to.Data.FieldName = r.Field;
                        if (!doc.Data.KnownFields.Contains(r.Field)) doc.Data.KnownFields.Add(r.Field);
                    }
                    else to.Data.Value = txt;
                    o = to; break;
                }
                case "barcode1d":
                {
                    var p = Place(r, Mm(r.W), Mm(r.H), 0);
                    // A tagged record without a class borrows the class name of the record that
                    // defines its tag.
                    var sym = BtwImporter.MapSymbologyName(r.Cls ?? TagClassName(recs, r.Tag) ?? "");
                    var bo = new BarcodeObject
                    {
                        X = p.X, Y = p.Y, Width = p.W, Height = Math.Round(p.H + 3.2, 2),
                        Symbology = sym, QuietZoneMm = 2.5, FontSizePt = 8,
                    };
                    SetBarcodeData(bo, r.Value, sym); o = bo; break;
                }
                case "barcode2d":
                {
                    // Without a found size, the cell defaults to 12.7 mm.
                    double cell = r.Size > 0 ? Mm(r.Size) : 12.7;
                    var p = Place(r, cell, cell, 0);
                    var sym = BtwImporter.MapSymbologyName(r.Cls ?? TagClassName(recs, r.Tag) ?? "qr");
                    // A class that maps to a linear symbology is forced to QR, because this record
                    // was classified as 2D.
                    if (!BarcodeRenderer.Is2D(sym)) sym = BarcodeSymbology.QRCode;
                    var bo = new BarcodeObject { X = p.X, Y = p.Y, Width = p.W, Height = p.H, Symbology = sym, QuietZoneMm = 0, ShowText = false };
                    SetBarcodeData(bo, r.Value, sym); o = bo; break;
                }
            }
            if (o is null) continue;
            // Unnamed objects get names such as "text 3", numbered by the count added so far.
            o.Name = r.Name.Length > 0 ? r.Name : $"{r.Type} {added + 1}";
            doc.Objects.Add(o); added++;
        }
        if (added > 0) notes.AppendLine($"{added} objects recovered with positions from the object records (text sizes are estimated from the font size).");
        return added;
    }

    /// <summary>
    /// Returns the first class-named record holding this tag, or null.
    /// </summary>
    private static string? TagClassName(List<Rec> recs, int tag) => recs.FirstOrDefault(x => x.Tag == tag && x.Cls is not null)?.Cls;

    /// <summary>Put the value into the barcode object, or make it a prompt when the symbology cannot encode it.</summary>
    private static void SetBarcodeData(BarcodeObject b, string value, BarcodeSymbology sym)
    {
        // Empty values get sample data. Values of four or more capitals and underscores become
        // prompts. Characters above 0x2E80 in a 1D symbology also become prompts. Any other value
        // is stored, and becomes a prompt only if encoding reports an error.
        if (value.Length == 0) { b.Data.Value = BarcodeRenderer.SampleData(sym); return; }
        if (System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Z_]{4,}$"))
        { b.Data.Kind = BindingKind.Prompt; b.Data.PromptName = value; b.Data.PromptDefault = BarcodeRenderer.SampleData(sym); return; }
        if (value.Any(ch => ch > 0x2E80) && !BarcodeRenderer.Is2D(sym))
        { b.Data.Kind = BindingKind.Prompt; b.Data.PromptName = value; b.Data.PromptDefault = BarcodeRenderer.SampleData(sym); return; }
        b.Data.Value = value;
        if (BarcodeRenderer.Encode(sym, value).Error is not null)
        { b.Data.Kind = BindingKind.Prompt; b.Data.PromptName = value; b.Data.PromptDefault = BarcodeRenderer.SampleData(sym); }
    }
}

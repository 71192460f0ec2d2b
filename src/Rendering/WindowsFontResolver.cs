/*
 * Turns a family name and bold or italic flags into the path of an installed .ttf, and PDFsharp
 * later passes that path back to GetFont, which reads and caches the file bytes. ResolveTypeface
 * first looks up a table of known file names, then tries guessed names, then falls back to Arial
 * or any indexed font. The index is built once from the system and per-user font folders and keyed
 * by file name without extension, ignoring case. Only *.ttf files are indexed.
 */
using BarcodeLabelMaker.Services;
using PdfSharp.Fonts;

namespace BarcodeLabelMaker.Rendering;

/// <summary>
/// Resolves font family and style to the matching installed .ttf on this
/// machine and hands PDFsharp its bytes. PDFsharp normally carries no font of
/// its own, it asks a resolver, so without this hook the first PDF print fails.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver
{
    /// <summary>
    /// The per-user folder is scanned second, so a user font wins over a system file with the same
    /// name.
    /// </summary>
    private static readonly string[] Dirs =
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Microsoft\\Windows\\Fonts"),
    };

    /// <summary>
    /// Built once when the type is first used; fonts installed later are not found until the
    /// process restarts.
    /// </summary>
    private static readonly Dictionary<string, string> Index = BuildIndex();
    private readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>();

    /// <summary>
    /// Each array is ordered regular, bold, italic, bold italic, matching the variant index
    /// computed in ResolveTypeface.
    /// </summary>
    private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = new[] { "arial", "arialbd", "ariali", "arialbi" },
        ["Arial Narrow"] = new[] { "ARIALN", "ARIALNB", "ARIALNI", "ARIALNBI" },
        ["Times New Roman"] = new[] { "times", "timesbd", "timesi", "timesbi" },
        ["Courier New"] = new[] { "cour", "courbd", "couri", "courbi" },
        ["Verdana"] = new[] { "verdana", "verdanab", "verdanai", "verdanaz" },
        ["Tahoma"] = new[] { "tahoma", "tahomabd", "tahoma", "tahomabd" },
        ["Calibri"] = new[] { "calibri", "calibrib", "calibrii", "calibriz" },
        ["Segoe UI"] = new[] { "segoeui", "segoeuib", "segoeuii", "segoeuiz" },
        ["Consolas"] = new[] { "consola", "consolab", "consolai", "consolaz" },
        ["Georgia"] = new[] { "georgia", "georgiab", "georgiai", "georgiaz" },
        ["Trebuchet MS"] = new[] { "trebuc", "trebucbd", "trebucit", "trebucbi" },
        ["Impact"] = new[] { "impact", "impact", "impact", "impact" },
        ["OCR A Extended"] = new[] { "OCRAEXT", "OCRAEXT", "OCRAEXT", "OCRAEXT" },
    };

    private static Dictionary<string, string> BuildIndex()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Dirs)
        {
            try
            {
                // Missing or unreadable folders are skipped, so the index may be empty.
                if (!Directory.Exists(d)) continue;
                foreach (var f in Directory.EnumerateFiles(d, "*.ttf"))
                    index[Path.GetFileNameWithoutExtension(f)] = f;
            }
            catch { }
        }
        return index;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Bold is worth 1 and italic 2, so bold italic selects slot 3.
        int variant = (bold ? 1 : 0) + (italic ? 2 : 0);
        if (Known.TryGetValue(familyName, out var kinds) &&
            Index.TryGetValue(kinds[variant], out var exact))
            return new FontResolverInfo(exact);

        // unknown family: probe common file naming, then plain regular
        string family = familyName.Replace(" ", "");
        // For "Foo Sans" bold this tries "FooSansbd", then "FooSansb", then "FooSans".
        foreach (var guess in new[] { family + (bold ? "bd" : "") + (italic ? "i" : ""),
                                      family + (bold ? "b" : "") + (italic ? "i" : ""),
                                      family })
            if (Index.TryGetValue(guess, out var hit))
                return new FontResolverInfo(hit);

        // An unknown family falls back to arial; a known family whose variant file is missing
        // falls back to that family's regular file.
        if (Index.TryGetValue(kinds?[0] ?? "arial", out var fallback))
            return new FontResolverInfo(fallback);

        var any = Index.Values.FirstOrDefault();
        // Returns null only when no .ttf was indexed at all.
        return any == null ? null : new FontResolverInfo(any);
    }

    /// <summary>
    /// The face name is the font file path handed out by ResolveTypeface; the
    /// file's bytes are cached per path.
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        // The lock guards the cache dictionary because callers may share one resolver instance.
        lock (_cache)
        {
            if (_cache.TryGetValue(faceName, out var hit)) return hit;
            try
            {
                // A failed read is logged and returns null without caching anything, so the next
                // request for that path tries the file again.
                var bytes = File.ReadAllBytes(faceName);
                _cache[faceName] = bytes;
                return bytes;
            }
            catch (Exception ex)
            {
                AppPaths.Log("GetFont " + faceName + ": " + ex.Message);
                return null;
            }
        }
    }
}

/*
 * Holds a whole label design (size, page tiling, drawable objects, data source and optional
 * background) and moves it to and from disk as indented JSON. Save writes the ToJson output, and
 * Load reads either JSON text or a PDF through PdfExporter. Clone makes a deep copy by serializing
 * and parsing again. The shared Opts instance is also used by LabelObject cloning, so every path
 * produces the same JSON shape.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BarcodeLabelMaker.Models;

public class LabelDocument
{
    public string FormatVersion { get; set; } = "1.0";
    public string Title { get; set; } = "Untitled";
    public double LabelWidth { get; set; } = 60;
    public double LabelHeight { get; set; } = 40;
    public PageLayout Page { get; set; } = new();
    public List<LabelObject> Objects { get; set; } = new();
    public DataSourceSettings Data { get; set; } = new();

    public string? BackgroundImageBase64 { get; set; }
    public bool ShowBackgroundInOutput { get; set; }
    public string? ImportNotes { get; set; }

    /// <summary>
    /// Leaves null properties out of the written JSON and stores enums by member name rather than
    /// number; LabelObject.CloneObject reuses this same instance.
    /// </summary>
    public static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ToJson() => JsonSerializer.Serialize(this, Opts);
    /// <summary>
    /// Input that deserializes to null, such as the JSON literal null, yields a new default
    /// document instead of a null result.
    /// </summary>
    public static LabelDocument FromJson(string json)
        => JsonSerializer.Deserialize<LabelDocument>(json, Opts) ?? new LabelDocument();

    public void Save(string path)
    {
        File.WriteAllText(path, ToJson());
    }

    /// <summary>
    /// A PDF path succeeds only when ReadDesign returns a design; a null result becomes an
    /// InvalidDataException, and any other path is parsed as JSON text.
    /// </summary>
    public static LabelDocument Load(string path)
    {
        // A PDF is only ever loaded as one of our own labels; anything else
        // fails loudly rather than half-parsing.
        if (Rendering.PdfExporter.IsPdf(path))
            return Rendering.PdfExporter.ReadDesign(path)
                ?? throw new InvalidDataException("This PDF does not contain an editable label. Only PDF labels saved by this program can be opened for editing.");
        var text = File.ReadAllText(path);
        return FromJson(text);
    }

    /// <summary>
    /// Deep copy by round-tripping through JSON, so the copy shares no lists or objects with the
    /// source.
    /// </summary>
    public LabelDocument Clone() => FromJson(ToJson());
}

public class PageLayout
{
    public bool FitPageToLabel { get; set; } = true;
    public double PageWidth { get; set; } = 210;   // mm
    public double PageHeight { get; set; } = 297;  // mm
    public double MarginLeft { get; set; } = 5;
    public double MarginTop { get; set; } = 5;
    public double GapX { get; set; }
    public double GapY { get; set; }
    /// <summary>
    /// Columns and Rows both default to 1, which gives one label per page until they are changed.
    /// </summary>
    public int Columns { get; set; } = 1;
    public int Rows { get; set; } = 1;
}

public class DataSourceSettings
{
    public DataSourceKind Kind { get; set; }
    public string? Dsn { get; set; }
    public string? ConnectionString { get; set; }
    public string? User { get; set; }
    public string? Table { get; set; }
    public string? Sql { get; set; }
    public string? Filter { get; set; }          // optional WHERE clause
    public int MaxRows { get; set; } = 10000;    // safety cap
    public List<string> KnownFields { get; set; } = new(); // remembered for the picker
}

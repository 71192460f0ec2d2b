/*
 * Turns a label object's DataBinding into the text printed for one record. RecordContext carries
 * what a single label needs: its position in the run, its row's fields, the prompt answers, a
 * timestamp and the serial base. BuildRecords creates one context per printed label. Resolve is
 * then called per binding with that context, dispatching on the binding kind and wrapping the
 * result in the binding's prefix and suffix. CollectPrompts, UsesSerial and UsesDatabase scan a
 * document's objects to tell callers which inputs a design needs before printing.
 */
using System.Data;
using System.Text.RegularExpressions;
using BarcodeLabelMaker.Models;

namespace BarcodeLabelMaker.Services;

/// <summary>Everything known about a record being printed.</summary>
public class RecordContext
{
    /// <summary>
    /// Zero-based position of the label in the whole run, counting every copy of every row; Serial
    /// adds it to SerialBase.
    /// </summary>
    public int Index { get; init; }
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Prompts { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Defaults to the moment of construction, but BuildRecords sets one shared value so all labels
    /// of a run carry the same date and time.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;
    public long SerialBase { get; init; }
}

public static partial class DataResolver
{
    /// <summary>
    /// Matches a brace pair with no braces inside and captures the text between: in Serial {SERIAL}
    /// the capture is SERIAL. Nested or unbalanced braces stay as literal text.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Placeholder();

    /// <summary>Resolve one DataBinding, including the shared prefix and suffix.</summary>
    public static string Resolve(DataBinding b, RecordContext ctx)
        => b.Kind switch
        {
            BindingKind.Fixed => Apply(b, b.Value),
            BindingKind.DatabaseField => Apply(b, Field(ctx, b.FieldName)),
            BindingKind.Serial => Apply(b, Serial(b, ctx)),
            BindingKind.Prompt => Apply(b, Prompt(ctx, b.PromptName, b.PromptDefault)),
            BindingKind.DateTime => Apply(b, SafeDate(ctx.Now, b.DateFormat)),
            BindingKind.Composite => Apply(b, Composite(b.Value, b, ctx)),
            _ => Apply(b, b.Value),
        };

    /// <summary>
    /// Prefix and suffix are added around every kind, including Composite, so they are never
    /// expanded as placeholders themselves.
    /// </summary>
    private static string Apply(DataBinding b, string v) => b.Prefix + v + b.Suffix;

    /// <summary>
    /// Field names match case-insensitively by scanning the entries, whatever comparer the
    /// context's dictionary has; an empty name or no match yields an empty string.
    /// </summary>
    private static string Field(RecordContext ctx, string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        foreach (var kv in ctx.Fields)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        return "";
    }

    /// <summary>
    /// Unlike Field, this lookup uses the prompts dictionary's own comparer. A missing answer falls
    /// back to the default, and a null default to an empty string.
    /// </summary>
    private static string Prompt(RecordContext ctx, string name, string? def)
        => !string.IsNullOrEmpty(name) && ctx.Prompts.TryGetValue(name, out var v) ? v : (def ?? "");

    private static string Serial(DataBinding b, RecordContext ctx)
    {
        // With SerialStart 1000, base 5, increment 1 and index 2 the result is 1007; padding 6
        // makes it 001007. The base counts labels already printed, so it steps by the increment too.
        long n = b.SerialStart + (ctx.SerialBase + ctx.Index) * b.SerialIncrement;
        // Padding only adds zeros: 1234567 with padding 6 stays 1234567.
        return b.SerialPadding > 0 ? n.ToString().PadLeft(b.SerialPadding, '0') : n.ToString();
    }

    private static string SafeDate(DateTime now, string? fmt)
    {
        // An empty format means yyyy-MM-dd. A format that DateTime.ToString rejects is caught and
        // also falls back to yyyy-MM-dd instead of failing the print.
        try { return now.ToString(string.IsNullOrWhiteSpace(fmt) ? "yyyy-MM-dd" : fmt); }
        catch { return now.ToString("yyyy-MM-dd"); }
    }

    /// <summary>Expand {FIELD}, {SERIAL}, {PROMPT:name}, {DATE:format} inside a template.</summary>
    private static string Composite(string template, DataBinding b, RecordContext ctx)
        => Placeholder().Replace(template, m =>
        {
            var inner = m.Groups[1].Value;
            // SERIAL is tested before the field lookup, so a template can never reach a database
            // column named SERIAL.
            if (inner.Equals("SERIAL", StringComparison.OrdinalIgnoreCase))
                return Serial(b, ctx);
            // {DATE} with no colon uses the binding's own DateFormat; {DATE:format} its own format.
            if (inner.Equals("DATE", StringComparison.OrdinalIgnoreCase)
                || inner.StartsWith("DATE:", StringComparison.OrdinalIgnoreCase))
            {
                var colon = inner.IndexOf(':');
                // {DATE:} leaves an empty format, which SafeDate turns into yyyy-MM-dd.
                var fmt = colon > 0 ? inner[(colon + 1)..] : b.DateFormat;
                return SafeDate(ctx.Now, fmt);
            }
            if (inner.StartsWith("PROMPT:", StringComparison.OrdinalIgnoreCase))
                return Prompt(ctx, inner[7..], "");
            // Any other placeholder is treated as a field name, and an unknown name expands to an
            // empty string rather than staying in the text.
            return Field(ctx, inner);
        });

    /// <summary>Prompt names and defaults a document asks for at print time.</summary>
    public static List<(string Name, string Default)> CollectPrompts(LabelDocument doc)
    {
        var result = new List<(string Name, string Default)>();
        void Visit(DataBinding b)
        {
            if (b == null) return;
            // Names are deduplicated case-sensitively and the first occurrence wins, so a later
            // binding's default for the same prompt is dropped.
            if (b.Kind == BindingKind.Prompt && !string.IsNullOrEmpty(b.PromptName)
                && result.All(r => r.Name != b.PromptName))
                result.Add((b.PromptName, b.PromptDefault ?? ""));
            if (b.Kind == BindingKind.Composite)
                foreach (Match m in Placeholder().Matches(b.Value))
                {
                    var inner = m.Groups[1].Value;
                    if (inner.StartsWith("PROMPT:", StringComparison.OrdinalIgnoreCase))
                    {
                        var n = inner[7..];
                        // Prompts named only inside templates get an empty default.
                        if (result.All(r => r.Name != n)) result.Add((n, ""));
                    }
                }
        }
        foreach (var o in doc.Objects)
        {
            if (o is TextObject t) Visit(t.Data);
            if (o is BarcodeObject bc) Visit(bc.Data);
            if (o is ImageObject im) Visit(im.PathData!);
        }
        return result;
    }

    /// <summary>
    /// Only text and barcode objects are checked, and a Composite counts only when its template
    /// contains {SERIAL} in any letter case.
    /// </summary>
    public static bool UsesSerial(LabelDocument doc) =>
        doc.Objects.Any(o => (o is TextObject t && (t.Data.Kind == BindingKind.Serial ||
            (t.Data.Kind == BindingKind.Composite && t.Data.Value.Contains("{SERIAL}", StringComparison.OrdinalIgnoreCase))))
            || (o is BarcodeObject b && (b.Data.Kind == BindingKind.Serial ||
            (b.Data.Kind == BindingKind.Composite && b.Data.Value.Contains("{SERIAL}", StringComparison.OrdinalIgnoreCase)))));

    /// <summary>
    /// Every Composite binding counts as database use, even one whose template holds only serial,
    /// date or prompt placeholders.
    /// </summary>
    public static bool UsesDatabase(LabelDocument doc) =>
        doc.Objects.Any(o => (o is TextObject t && (t.Data.Kind == BindingKind.DatabaseField || t.Data.Kind == BindingKind.Composite))
            || (o is BarcodeObject b && (b.Data.Kind == BindingKind.DatabaseField || b.Data.Kind == BindingKind.Composite))
            || (o is ImageObject im && im.PathData is { Kind: BindingKind.DatabaseField or BindingKind.Composite }));

    /// <summary>Build the per-copy contexts from a DataTable (one record each) or, if null, N copies.</summary>
    public static List<RecordContext> BuildRecords(LabelDocument doc, DataTable? rows, int copies,
        IReadOnlyDictionary<string, string> prompts, long serialBase)
    {
        var list = new List<RecordContext>();
        var now = DateTime.Now;
        // A table with no rows is treated like no table, so the run falls back to plain copies
        // without fields.
        if (rows != null && rows.Rows.Count > 0)
        {
            int idx = 0;
            foreach (DataRow row in rows.Rows)
            {
                // All copies of a row share one case-insensitive field dictionary, and DBNull
                // values become empty strings through ToString.
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn col in rows.Columns)
                    fields[col.ColumnName] = row[col]?.ToString() ?? "";
                // idx keeps counting across rows: 2 rows with 3 copies give indexes 0 to 5, so
                // serials run on without restarting per row. A copies value of 0 or less still
                // prints each row once.
                for (int copy = 0; copy < Math.Max(1, copies); copy++)
                    list.Add(new RecordContext
                    {
                        Index = idx++,
                        Fields = fields,
                        Prompts = prompts,
                        Now = now,
                        SerialBase = serialBase,
                    });
            }
        }
        else
        {
            // Without rows the contexts carry no fields, so field bindings resolve to empty
            // strings; copies below 1 still yield one label.
            for (int i = 0; i < Math.Max(1, copies); i++)
                list.Add(new RecordContext { Index = i, Prompts = prompts, Now = now, SerialBase = serialBase });
        }
        return list;
    }
}

/*
 * Checks DataResolver. BuildRecords repeats each row once per copy and runs serials on from a
 * base, and Resolve fills each binding kind with prefix and suffix and falls back on bad input.
 * CollectPrompts gathers prompt names from bindings and templates.
 */
using System.Data;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;
using Xunit;

namespace BarcodeLabelMaker.Tests;

public class RecordTests
{
    static readonly Dictionary<string, string> NoPrompts = new();

    [Fact]
    public void RowsTimesCopiesRunSerialsOnAndNoTableStillGivesOneLabel()
    {
        var table = new DataTable();
        table.Columns.Add("Sku");
        table.Rows.Add("A");
        table.Rows.Add("B");
        var doc = new LabelDocument();
        // Two rows times two copies give four records, and the serial is start 100 plus base 10
        // plus the record index, 110 to 113. The column "Sku" is read back under "sku".
        var records = DataResolver.BuildRecords(doc, table, 2, NoPrompts, 10);
        var serial = new DataBinding { Kind = BindingKind.Serial, SerialStart = 100 };
        Assert.Equal(new[] { "A", "A", "B", "B" }, records.Select(r => r.Fields["sku"]));
        Assert.Equal(new[] { "110", "111", "112", "113" }, records.Select(r => DataResolver.Resolve(serial, r)));
        // No table and zero copies still give one record.
        Assert.Single(DataResolver.BuildRecords(doc, null, 0, NoPrompts, 0));
    }

    [Theory]
    [InlineData(BindingKind.Fixed, "<v>")]
    [InlineData(BindingKind.DatabaseField, "<row 1>")]
    [InlineData(BindingKind.Serial, "<00050>")]
    [InlineData(BindingKind.Prompt, "<answer>")]
    [InlineData(BindingKind.DateTime, "<2026-03-04>")]
    [InlineData(BindingKind.Composite, "<00050 answer 04.03 2026-03-04 row 1 W07 | >")]
    public void ResolveEachKindWithPrefixAndSuffix(BindingKind kind, string expected)
    {
        var b = new DataBinding
        {
            Kind = kind, Prefix = "<", Suffix = ">", Value = kind == BindingKind.Composite
                ? "{SERIAL} {PROMPT:Lot} {DATE:dd.MM} {date} {NAME} {DateCode} | {missing}" : "v",
            FieldName = "Name", PromptName = "Lot", PromptDefault = "unused",
            SerialStart = 40, SerialIncrement = 2, SerialPadding = 5, DateFormat = "yyyy-MM-dd",
        };
        // The serial is 40 + (3 + 2) x 2 = 50, padded to 00050. {DATE:dd.MM} gives 04.03 and
        // {date} uses DateFormat. {NAME} and {DateCode} match lowercase keys, {missing} becomes
        // empty, and the prompt's answer beats its default.
        var ctx = new RecordContext
        {
            Index = 2, SerialBase = 3, Now = new DateTime(2026, 3, 4),
            Fields = new Dictionary<string, string> { ["name"] = "row 1", ["datecode"] = "W07" },
            Prompts = new Dictionary<string, string> { ["Lot"] = "answer" },
        };
        Assert.Equal(expected, DataResolver.Resolve(b, ctx));
    }

    [Fact]
    public void BadDateFormatFallsBackAndMissingPromptTakesItsDefault()
    {
        var ctx = new RecordContext { Now = new DateTime(2026, 3, 4) };
        // A lone % is not a valid .NET format string, so the date comes out as yyyy-MM-dd.
        Assert.Equal("2026-03-04", DataResolver.Resolve(new DataBinding { Kind = BindingKind.DateTime, DateFormat = "%" }, ctx));
        Assert.Equal("def", DataResolver.Resolve(new DataBinding { Kind = BindingKind.Prompt, PromptName = "X", PromptDefault = "def" }, ctx));
    }

    [Fact]
    public void CollectPromptsKeepsTheFirstDefaultAndFindsTemplatePrompts()
    {
        var doc = new LabelDocument();
        doc.Objects.Add(new TextObject { Data = { Kind = BindingKind.Prompt, PromptName = "Lot", PromptDefault = "first" } });
        doc.Objects.Add(new BarcodeObject { Data = { Kind = BindingKind.Prompt, PromptName = "Lot", PromptDefault = "second" } });
        doc.Objects.Add(new TextObject { Data = { Kind = BindingKind.Composite, Value = "{PROMPT:Shift} {PROMPT:Lot}" } });
        // Names keep the order they are first seen in and keep the first default; a prompt found
        // only in a template gets an empty default.
        Assert.Equal(new[] { ("Lot", "first"), ("Shift", "") }, DataResolver.CollectPrompts(doc));
    }
}

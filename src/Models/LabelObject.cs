/*
 * Defines the drawable elements of a label as a serializable class hierarchy, plus the DataBinding
 * that says where an element's content comes from. Every element gets a mm position, size,
 * rotation and lock flag from LabelObject, and each subclass adds its own styling. The
 * JsonPolymorphic attributes write a "$type" tag, so a list typed as LabelObject keeps each
 * element's concrete subclass through save, load and copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BarcodeLabelMaker.Models;

/// <summary>
/// The discriminator covers only the five listed subclasses; the tags text, barcode, line, box and
/// image are the values that appear under "$type" in saved JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(TextObject), "text")]
[JsonDerivedType(typeof(BarcodeObject), "barcode")]
[JsonDerivedType(typeof(LineObject), "line")]
[JsonDerivedType(typeof(BoxObject), "box")]
[JsonDerivedType(typeof(ImageObject), "image")]
public abstract class LabelObject
{
    public string Name { get; set; } = "";
    public double X { get; set; }            // mm, label coordinate space
    public double Y { get; set; }
    public double Width { get; set; } = 20;
    public double Height { get; set; } = 10;
    public double Rotation { get; set; }     // degrees
    public bool Locked { get; set; }

    /// <summary>
    /// Serializes through the base type so the $type tag is written, then deserializes that tag
    /// back into the same subclass, giving an independent deep copy that uses the document's
    /// options.
    /// </summary>
    public LabelObject CloneObject() =>
        JsonSerializer.Deserialize<LabelObject>(JsonSerializer.Serialize(this, LabelDocument.Opts), LabelDocument.Opts)!;
}

public class TextObject : LabelObject
{
    public DataBinding Data { get; set; } = new() { Kind = BindingKind.Fixed, Value = "Text" };
    public string FontFamily { get; set; } = "Arial";
    public double FontSizePt { get; set; } = 10;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public TextAlign Align { get; set; }
    public VAlign VerticalAlign { get; set; }
    public bool WordWrap { get; set; } = true;
    public bool AutoFit { get; set; }            // shrink font to fit the box
    public string Color { get; set; } = "#000000";
}

public class BarcodeObject : LabelObject
{
    public BarcodeSymbology Symbology { get; set; }
    /// <summary>
    /// A new barcode starts with the fixed value "12345678" rather than an empty binding.
    /// </summary>
    public DataBinding Data { get; set; } = new() { Kind = BindingKind.Fixed, Value = "12345678" };
    public bool ShowText { get; set; } = true;
    public string FontFamily { get; set; } = "Arial";
    public double FontSizePt { get; set; } = 8;
    public double QuietZoneMm { get; set; } = 1;
    public string Color { get; set; } = "#000000";
}

public class LineObject : LabelObject
{
    public int Direction { get; set; }
    public double ThicknessMm { get; set; } = 0.5;
    public string Color { get; set; } = "#000000";
}

public class BoxObject : LabelObject
{
    public double ThicknessMm { get; set; } = 0.5;
    public string Color { get; set; } = "#000000";
    public string? FillColor { get; set; }   // null = transparent
    public double CornerRadiusMm { get; set; }
    public bool Ellipse { get; set; }
}

public class ImageObject : LabelObject
{
    public string? ImageBase64 { get; set; }
    public string? SourcePath { get; set; }
    public bool KeepAspect { get; set; } = true;
    public DataBinding? PathData { get; set; } // image-path field/fixed binding
}

/// <summary>How an object gets its value.</summary>
public class DataBinding
{
    /// <summary>
    /// Only the properties grouped under the chosen Kind apply to it; the rest keep their defaults
    /// and are still saved, except those left null.
    /// </summary>
    public BindingKind Kind { get; set; }

    // Fixed
    public string Value { get; set; } = "";

    // Field (value pulled from datasource per row)
    public string? FieldName { get; set; }

    // Prompt
    public string? PromptName { get; set; }
    public string? PromptDefault { get; set; }

    // DateTime
    public string DateFormat { get; set; } = "yyyy-MM-dd";

    // Serial
    public long SerialStart { get; set; } = 1;
    public long SerialIncrement { get; set; } = 1;
    public int SerialPadding { get; set; } // 0 = no zero padding

    // Decorate: leading/trailing text combined with any other binding
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
}

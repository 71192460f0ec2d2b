/*
 * Declares enumerations for barcode symbologies, binding kinds, data source kinds, and horizontal
 * and vertical text alignment.
 */
namespace BarcodeLabelMaker.Models;

public enum BarcodeSymbology
{
    Code128, Code39, Code93,
    EAN13, EAN8, UPCA, UPCE,
    ITF, Codabar,
    QRCode, DataMatrix, PDF417, Aztec
}

public enum BindingKind
{
    Fixed,
    DatabaseField,
    Serial,
    Prompt,
    DateTime,
    Composite
}

public enum DataSourceKind
{
    /// <summary>
    /// None is zero, so a field of this type starts as None.
    /// </summary>
    None,
    OdbcDsn,
    OdbcConnectionString
}

public enum TextAlign { Left, Center, Right }
public enum VAlign { Top, Middle, Bottom }

using BarcodeLabelMaker.Models;

namespace BarcodeLabelMaker.Rendering;

/// <summary>
/// The small set of 2-D drawing primitives every platform surface has to support.
///
/// PushRotation/Pop bracket a rotated group.
/// </summary>
public interface IDrawSurface
{
    /// <summary>
    /// Each call must be matched by one Pop; drawing in between rotates about point cx, cy.
    /// </summary>
    void PushRotation(double degrees, double cx, double cy);
    void Pop();

    void FillRect(double x, double y, double w, double h, string color);

    void StrokeRect(double x, double y, double w, double h,
        double thickness, string color, double radius, string fill);

    void Ellipse(double x, double y, double w, double h,
        double thickness, string color, string fill);

    void Line(double x1, double y1, double x2, double y2,
        double thickness, string color);

    /// <summary>
    /// A null color is allowed here, unlike the other primitives' color arguments.
    /// </summary>
    void Text(double x, double y, double w, double h,
        string text, string font, double sizePt, bool bold, bool italic,
        bool underline, TextAlign align, VAlign valign, bool wrap,
        bool autoFit, string? color);

    /// <summary>
    /// The png argument holds encoded image bytes; keepAspect decides whether the picture may
    /// stretch to fill w by h.
    /// </summary>
    void Image(double x, double y, double w, double h, byte[] png, bool keepAspect);
}

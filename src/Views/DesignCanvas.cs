/*
 * Provides the interactive editing surface for a label: it draws the document in millimetre units,
 * scaled by Zoom and offset by Pad, and then overlays selection outlines and resize handles in
 * screen pixels. Mouse input runs a small drag state machine. Button-down chooses a mode (create,
 * resize, move or marquee) and snapshots the selected objects' rectangles, each move recomputes
 * positions from that snapshot, and button-up commits the result and raises events. The shared
 * Selection list feeds rendering, handle hit tests, keyboard nudging and deletion, and each change
 * to it is followed by SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;
using BarcodeLabelMaker.Services;

namespace BarcodeLabelMaker.Views;

/// <summary>
/// Editor surface. Renders the live <see cref="LabelDocument"/> with a <see cref="RecordContext"/> preview and
/// supports draw-then-drag creation, multi-select move/resize, marquee select, Snap-to-Grid and zoom.
/// </summary>
public class DesignCanvas : FrameworkElement
{
    /// <summary>
    /// Every pixel/mm conversion relies on this offset: screen x = Pad + mm * Zoom, and ToMm
    /// reverses it.
    /// </summary>
    public const double Pad = 20;                       // screen px gap around the label

    public LabelDocument Document { get; private set; } = new();
    public RecordContext Preview { get; set; } = new();
    public DesignTool Tool { get; set; } = DesignTool.Select;
    public List<LabelObject> Selection { get; } = new();
    public double Zoom { get; set; } = 6;               // px per mm
    public double GridMm { get; set; } = 1;
    public bool SnapToGrid { get; set; } = true;
    public bool ShowGrid { get; set; } = true;
    public bool ShowBackground { get; set; } = true;

    public event Action? SelectionChanged;
    public event Action? DocumentChanged;
    public event Action<DesignTool>? ToolUsed;
    public event Action<LabelObject>? ObjectDoubleClicked;

    // drag state
    enum Drag { None, Move, Resize, Create, Marquee }
    /// <summary>
    /// Set on button-down and reset to None on button-up; OnMouseMove only changes objects while
    /// this is not None.
    /// </summary>
    Drag _drag = Drag.None;
    Point _dragStartPx;
    /// <summary>
    /// Each selected object's X/Y/Width/Height in mm as it stood at button-down; drags apply the
    /// total mouse delta to these, so snapping never accumulates rounding.
    /// </summary>
    Dictionary<LabelObject, Rect> _startRects = new();
    /// <summary>
    /// Index into Handles() order (0 top-left, 1 top-middle, 2 top-right, 3 left, 4 right, 5
    /// bottom-left, 6 bottom-middle, 7 bottom-right); -1 means no handle.
    /// </summary>
    int _handle = -1;
    /// <summary>
    /// Object being drawn by a creation tool; it is previewed but stays out of Document.Objects
    /// until button-up.
    /// </summary>
    LabelObject? _creating;
    Rect _marquee;

    public DesignCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Swapping documents drops the old selection, which would otherwise refer to objects that are
    /// not in the new document; only SelectionChanged is raised here, not DocumentChanged.
    /// </summary>
    public void SetDocument(LabelDocument doc)
    {
        Document = doc;
        Selection.Clear();
        SelectionChanged?.Invoke();
        InvalidateLayout();
    }

    /// <summary>
    /// A measure pass is needed as well as a repaint, because the desired size depends on label
    /// size and Zoom.
    /// </summary>
    public void InvalidateLayout()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// availableSize is ignored; for example, a 50×30 mm label at Zoom 6 asks for 340×220 px.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(Document.LabelWidth * Zoom + Pad * 2, Document.LabelHeight * Zoom + Pad * 2);

    // ------------------------------------------------------------- coordinates

    Point ToMm(Point px) => new((px.X - Pad) / Zoom, (px.Y - Pad) / Zoom);
    /// <summary>
    /// With the grid on, values round to the nearest grid multiple (GridMm 0.5, v 3.3 gives 3.5);
    /// with the grid off or GridMm ≤ 0, they round to 0.01 mm.
    /// </summary>
    double Snap(double v) => SnapToGrid && GridMm > 0 ? Math.Round(v / GridMm) * GridMm : Math.Round(v, 2);

    // ---------------------------------------------------------------- rendering

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));

        // label
        var page = new Rect(Pad, Pad, Document.LabelWidth * Zoom, Document.LabelHeight * Zoom);
        dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), page);
        // After these two transforms everything up to the matching Pops is drawn in mm, and the
        // clip keeps objects inside the label.
        dc.PushTransform(new TranslateTransform(Pad, Pad));
        dc.PushTransform(new ScaleTransform(Zoom, Zoom));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, Document.LabelWidth, Document.LabelHeight)));

        // grid
        if (ShowGrid && GridMm > 0 && GridMm * Zoom >= 4)
        {
            // A width of 1/Zoom keeps grid lines one screen pixel wide under the scale; the grid
            // is skipped when its lines would be under 4 px apart.
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1 / Zoom);
            for (double gx = 0; gx <= Document.LabelWidth; gx += GridMm)
                dc.DrawLine(pen, new Point(gx, 0), new Point(gx, Document.LabelHeight));
            for (double gy = 0; gy <= Document.LabelHeight; gy += GridMm)
                dc.DrawLine(pen, new Point(0, gy), new Point(Document.LabelWidth, gy));
        }

        // The in-progress object is drawn through a throwaway single-object document, with
        // background off, so it shows during the drag without being added to the real one.
        LabelRenderer.Draw(Document, Preview, new WpfSurface(dc, Zoom), ShowBackground);
        if (_creating != null)
            LabelRenderer.Draw(new LabelDocument { Objects = { _creating }, LabelWidth = Document.LabelWidth, LabelHeight = Document.LabelHeight },
                Preview, new WpfSurface(dc, Zoom), false);

        // Pops must match the three pushes above, or the adornments below would be drawn scaled
        // and clipped.
        dc.Pop(); dc.Pop(); dc.Pop();   // clip, scale, translate

        // selection adornments in screen space
        var adorn = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7)), 1) { DashStyle = DashStyles.Dash };
        // Outlines are rotated about each object's centre to match its Rotation; handles appear
        // only for a single unlocked selection, the same condition under which mouse-down tests
        // them.
        foreach (var o in Selection)
        {
            var r = PxRect(o);
            dc.PushTransform(new RotateTransform(o.Rotation, r.X + r.Width / 2, r.Y + r.Height / 2));
            dc.DrawRectangle(null, adorn, r);
            if (Selection.Count == 1 && !o.Locked)
                foreach (var h in Handles(r))
                    dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), h);
            dc.Pop();
        }
        if (_drag == Drag.Marquee)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0, 0x78, 0xD7)), adorn, _marquee);
    }

    /// <summary>
    /// Width and height are kept at no less than 1 px, so zero-size objects such as thin lines
    /// still get a visible outline and hit area.
    /// </summary>
    Rect PxRect(LabelObject o)
        => new(Pad + o.X * Zoom, Pad + o.Y * Zoom, Math.Max(1, o.Width * Zoom), Math.Max(1, o.Height * Zoom));

    /// <summary>
    /// Returns eight 7 px squares in row-major order with the centre skipped; that index order is
    /// what Resize and CursorFor rely on.
    /// </summary>
    static Rect[] Handles(Rect r)
    {
        double[] xs = { r.Left, r.Left + r.Width / 2, r.Right };
        double[] ys = { r.Top, r.Top + r.Height / 2, r.Bottom };
        var list = new List<Rect>();
        for (int yi = 0; yi < 3; yi++)
            for (int xi = 0; xi < 3; xi++)
                if (xi == 1 && yi == 1) continue;
                else list.Add(new Rect(xs[xi] - 3.5, ys[yi] - 3.5, 7, 7));
        return list.ToArray();
    }

    /// <summary>
    /// Rotating the point by -Rotation about the object's centre lets hit tests use the plain
    /// axis-aligned PxRect.
    /// </summary>
    Point UnrotatePoint(Point px, LabelObject o)
    {
        var r = PxRect(o);
        var t = new RotateTransform(-o.Rotation, r.X + r.Width / 2, r.Y + r.Height / 2);
        return t.Transform(px);
    }

    /// <summary>
    /// Objects are scanned from last to first so the one drawn on top wins; each rectangle is
    /// widened by 3 px to make thin objects easier to hit.
    /// </summary>
    public LabelObject? HitTest(Point px)
    {
        for (int i = Document.Objects.Count - 1; i >= 0; i--)
        {
            var o = Document.Objects[i];
            var r = PxRect(o); r.Inflate(3, 3);
            if (r.Contains(UnrotatePoint(px, o))) return o;
        }
        return null;
    }

    // --------------------------------------------------------------- mouse input

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        // Capture keeps move and up events coming while the pointer leaves the control mid-drag.
        CaptureMouse();
        _dragStartPx = p;

        // Any tool other than Select starts a creation drag at the snapped press point, ignoring
        // objects beneath it.
        if (Tool != DesignTool.Select)
        {
            var mm = ToMm(p);
            _creating = NewObject(Tool, Snap(mm.X), Snap(mm.Y));
            _drag = Drag.Create;
            InvalidateVisual();
            return;
        }

        // resize handle on single selection
        if (Selection.Count == 1 && !Selection[0].Locked)
        {
            var r = PxRect(Selection[0]);
            var un = UnrotatePoint(p, Selection[0]);
            var hs = Handles(r);
            for (int i = 0; i < hs.Length; i++)
                if (hs[i].Contains(un)) { _handle = i; _drag = Drag.Resize; _startRects = SnapshotRects(); return; }
        }

        var hit = HitTest(p);
        // Shift or Ctrl toggles the clicked object in or out of the selection; on empty space the
        // modifier keeps the existing selection for the marquee to add to.
        bool multi = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (hit == null)
        {
            if (!multi) Selection.Clear();
            _drag = Drag.Marquee;
            _marquee = new Rect(p, p);
        }
        else
        {
            if (multi)
            {
                if (!Selection.Remove(hit)) Selection.Add(hit);
            }
            else if (!Selection.Contains(hit))
            {
                Selection.Clear();
                Selection.Add(hit);
            }
            _drag = Drag.Move;
            _startRects = SnapshotRects();
            // A double-click still performs the selection change above but cancels the move before
            // notifying listeners.
            if (e.ClickCount == 2)
            {
                _drag = Drag.None;
                ReleaseMouseCapture();
                ObjectDoubleClicked?.Invoke(hit);
            }
        }
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    Dictionary<LabelObject, Rect> SnapshotRects() =>
        Selection.ToDictionary(o => o, o => new Rect(o.X, o.Y, o.Width, o.Height));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_drag == Drag.None)
        {
            Cursor = CursorFor(p);
            return;
        }

        double dxMm = (p.X - _dragStartPx.X) / Zoom;
        double dyMm = (p.Y - _dragStartPx.Y) / Zoom;

        switch (_drag)
        {
            case Drag.Move:
                foreach (var (o, s) in _startRects)
                {
                    // Locked objects stay selected and keep their snapshot but are not moved.
                    if (o.Locked) continue;
                    o.X = Snap(s.X + dxMm);
                    o.Y = Snap(s.Y + dyMm);
                }
                break;

            case Drag.Resize:
                {
                    var o = Selection[0];
                    var s = _startRects[o];
                    double l = s.Left, t = s.Top, rgt = s.Right, bot = s.Bottom;
                    // Each handle moves the edges it touches: 0/3/5 the left, 2/4/7 the right,
                    // 0/1/2 the top, 5/6/7 the bottom; the other edges stay at their snapshot
                    // values.
                    if (_handle is 0 or 3 or 5) l = Snap(s.Left + dxMm);
                    if (_handle is 2 or 4 or 7) rgt = Snap(s.Right + dxMm);
                    if (_handle is 0 or 1 or 2) t = Snap(s.Top + dyMm);
                    if (_handle is 5 or 6 or 7) bot = Snap(s.Bottom + dyMm);
                    // Keeps at least 0.5 mm while holding the opposite edge still; for example,
                    // left 10, right 20, dragging handle 3 by +15 gives l 25, which is clamped to
                    // 19.5.
                    if (rgt - l < 0.5) { if (_handle is 0 or 3 or 5) l = rgt - 0.5; else rgt = l + 0.5; }
                    if (bot - t < 0.5) { if (_handle is 0 or 1 or 2) t = bot - 0.5; else bot = t + 0.5; }
                    o.X = l; o.Y = t; o.Width = rgt - l; o.Height = bot - t;
                    break;
                }

            case Drag.Create:
                {
                    var a = ToMm(_dragStartPx);
                    var b = ToMm(p);
                    // Min/max make the rectangle valid whichever way the drag goes; w and h here
                    // are snapped right and bottom edges, not sizes.
                    double x = Snap(Math.Min(a.X, b.X)), y = Snap(Math.Min(a.Y, b.Y));
                    double w = Snap(Math.Max(a.X, b.X)), h = Snap(Math.Max(a.Y, b.Y));
                    _creating!.X = x; _creating.Y = y;
                    _creating.Width = Math.Max(0.5, w - x); _creating.Height = Math.Max(0.5, h - y);
                    if (_creating is LineObject l)
                        // ↘ diagonal, ↙ anti-diagonal, else horizontal
                        l.Direction = (b.X - a.X) * (b.Y - a.Y) < 0 && Math.Abs(b.X - a.X) > 2 && Math.Abs(b.Y - a.Y) > 2 ? 2
                                    : Math.Abs(b.X - a.X) > 2 && Math.Abs(b.Y - a.Y) > 2 ? 1 : 0;
                    break;
                }

            case Drag.Marquee:
                _marquee = new Rect(_dragStartPx, p);
                break;
        }
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        var p = e.GetPosition(this);
        switch (_drag)
        {
            case Drag.Create:
                if (_creating != null)
                {
                    // a click without dragging creates an object the tool's default size
                    if ((p - _dragStartPx).Length < 4)
                    {
                        var size = DefaultSize(_creating);
                        _creating.Width = size.Width; _creating.Height = size.Height;
                    }
                    _creating.Name = UniqueName(_creating);
                    Document.Objects.Add(_creating);
                    Selection.Clear(); Selection.Add(_creating);
                    _creating = null;
                    DocumentChanged?.Invoke();
                    SelectionChanged?.Invoke();
                    ToolUsed?.Invoke(Tool);
                }
                break;
            case Drag.Move:
            case Drag.Resize:
                // DocumentChanged is raised only when some selected object's snapshot rectangle no
                // longer matches its current geometry, so a plain click-select does not dirty the
                // document.
                if (_startRects.Any(kv => kv.Key.X != kv.Value.X || kv.Key.Y != kv.Value.Y ||
                                          kv.Key.Width != kv.Value.Width || kv.Key.Height != kv.Value.Height))
                    DocumentChanged?.Invoke();
                SelectionChanged?.Invoke();
                break;
            case Drag.Marquee:
                // An object is added only when its unrotated screen rectangle lies wholly inside
                // the marquee; objects that are already selected stay selected.
                foreach (var o in Document.Objects)
                    if (_marquee.Contains(PxRect(o)) && !Selection.Contains(o)) Selection.Add(o);
                SelectionChanged?.Invoke();
                break;
        }
        _drag = Drag.None;
        _handle = -1;
        InvalidateVisual();
    }

    Cursor CursorFor(Point px)
    {
        if (Tool != DesignTool.Select) return Cursors.Cross;
        if (Selection.Count == 1 && !Selection[0].Locked)
        {
            var hs = Handles(PxRect(Selection[0]));
            var un = UnrotatePoint(px, Selection[0]);
            for (int i = 0; i < hs.Length; i++)
                if (hs[i].Contains(un))
                    return i switch
                    {
                        0 or 7 => Cursors.SizeNWSE,
                        2 or 5 => Cursors.SizeNESW,
                        1 or 6 => Cursors.SizeNS,
                        _ => Cursors.SizeWE
                    };
        }
        return HitTest(px) != null ? Cursors.SizeAll : Cursors.Arrow;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Selection.Count == 0) return;
        // The nudge is 5 mm with Shift, otherwise one grid step (1 mm if GridMm ≤ 0); results are
        // rounded to 0.01 mm rather than snapped.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : (GridMm > 0 ? GridMm : 1);
        double dx = 0, dy = 0;
        switch (e.Key)
        {
            case Key.Left: dx = -step; break;
            case Key.Right: dx = step; break;
            case Key.Up: dy = -step; break;
            case Key.Down: dy = step; break;
            case Key.Delete: DeleteSelection(); e.Handled = true; return;
            // Unlisted keys return without setting Handled, so they still reach other handlers.
            default: return;
        }
        foreach (var o in Selection)
            if (!o.Locked) { o.X = Math.Round(o.X + dx, 2); o.Y = Math.Round(o.Y + dy, 2); }
        DocumentChanged?.Invoke();
        SelectionChanged?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }

    public void DeleteSelection()
    {
        if (Selection.Count == 0) return;
        // Iterates over a copy of the selection, then clears it so no removed object stays
        // selected.
        foreach (var o in Selection.ToList()) Document.Objects.Remove(o);
        Selection.Clear();
        DocumentChanged?.Invoke();
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    public void SelectAll()
    {
        Selection.Clear();
        Selection.AddRange(Document.Objects);
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    public void AddObject(LabelObject o, bool select = true)
    {
        // Only unnamed objects get a generated name; an existing name is kept even if another
        // object already uses it.
        if (string.IsNullOrEmpty(o.Name)) o.Name = UniqueName(o);
        Document.Objects.Add(o);
        if (select) { Selection.Clear(); Selection.Add(o); }
        DocumentChanged?.Invoke();
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    public string UniqueName(LabelObject o)
    {
        string prefix = o switch
        {
            TextObject => "Text",
            BarcodeObject => "Barcode",
            LineObject => "Line",
            BoxObject b => b.Ellipse ? "Ellipse" : "Box",
            ImageObject => "Picture",
            _ => "Object"
        };
        int n = 1;
        while (Document.Objects.Any(x => x.Name == $"{prefix} {n}")) n++;
        return $"{prefix} {n}";
    }

    /// <summary>
    /// Sizes are in mm and are used only when the user clicks without dragging; 2D symbologies
    /// default to a square.
    /// </summary>
    static Size DefaultSize(LabelObject o) => o switch
    {
        TextObject => new Size(30, 6),
        BarcodeObject b => BarcodeRenderer.Is2D(b.Symbology) ? new Size(15, 15) : new Size(40, 15),
        LineObject => new Size(30, 0.5),
        BoxObject => new Size(30, 20),
        ImageObject => new Size(20, 20),
        _ => new Size(20, 10)
    };

    /// <summary>
    /// Starts at the 0.5 mm minimum that the create drag also enforces; unhandled tools fall back
    /// to a text object.
    /// </summary>
    public static LabelObject NewObject(DesignTool tool, double x, double y)
    {
        LabelObject o = tool switch
        {
            DesignTool.Text => new TextObject(),
            DesignTool.Barcode => new BarcodeObject(),
            DesignTool.Line => new LineObject(),
            DesignTool.Box => new BoxObject(),
            DesignTool.Ellipse => new BoxObject { Ellipse = true },
            DesignTool.Image => new ImageObject(),
            _ => new TextObject()
        };
        o.X = x; o.Y = y; o.Width = 0.5; o.Height = 0.5;
        return o;
    }
}

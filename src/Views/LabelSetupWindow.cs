using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BarcodeLabelMaker.Models;

namespace BarcodeLabelMaker.Views;

/// <summary>
/// Label > Label and Page Setup: the label size and how labels are laid out on PDF pages, with
/// presets for common rolls and sheets. The document changes only on OK.
/// </summary>
public class LabelSetupWindow : Window
{
    // A roll has no page layout and prints one label per page; a sheet sets the whole layout.
    private static readonly (string Name, double Width, double Height, PageLayout? Page)[] Presets =
    {
        ("Roll 100 x 150 mm", 100, 150, null),
        ("Roll 100 x 50 mm", 100, 50, null),
        ("Roll 57 x 32 mm", 57, 32, null),
        ("Roll 50 x 25 mm", 50, 25, null),
        ("A4 sheet, 3 x 7 labels of 70 x 42.3 mm", 70, 42.3, new PageLayout
            { FitPageToLabel = false, PageWidth = 210, PageHeight = 297, MarginLeft = 0, MarginTop = 0.45, Columns = 3, Rows = 7 }),
        ("A4 sheet, 2 x 7 labels of 99.1 x 38.1 mm", 99.1, 38.1, new PageLayout
            { FitPageToLabel = false, PageWidth = 210, PageHeight = 297, MarginLeft = 4.65, MarginTop = 15.15, GapX = 2.5, Columns = 2, Rows = 7 }),
        ("Letter sheet, 3 x 10 labels of 66.7 x 25.4 mm", 66.7, 25.4, new PageLayout
            { FitPageToLabel = false, PageWidth = 215.9, PageHeight = 279.4, MarginLeft = 4.8, MarginTop = 12.7, GapX = 3.2, Columns = 3, Rows = 10 }),
    };

    private readonly LabelDocument _doc;
    private readonly TextBox _width = new(), _height = new(), _pageWidth = new(), _pageHeight = new(),
        _marginLeft = new(), _marginTop = new(), _gapX = new(), _gapY = new(), _columns = new(), _rows = new();
    private readonly CheckBox _fit = new() { Content = "One label per page, page fits the label", Margin = new Thickness(6, 4, 6, 4) };

    public LabelSetupWindow(LabelDocument doc)
    {
        _doc = doc;
        Title = "Label and Page Setup";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(8) };
        var presets = new ComboBox { ItemsSource = Presets.Select(p => p.Name).ToList() };
        // A preset only fills the boxes; the user may still change them before OK.
        presets.SelectionChanged += (_, _) =>
        {
            if (presets.SelectedIndex < 0) return;
            var p = Presets[presets.SelectedIndex];
            Fill(p.Width, p.Height, p.Page);
        };
        PropertyPanel.Row(panel, "Preset", presets);

        PropertyPanel.Header(panel, "Label");
        PropertyPanel.Row(panel, "Width (mm)", _width);
        PropertyPanel.Row(panel, "Height (mm)", _height);

        PropertyPanel.Header(panel, "Page");
        panel.Children.Add(_fit);
        // The page boxes only matter when several labels share a page.
        var page = new StackPanel();
        foreach (var (label, box) in new[] { ("Page Width (mm)", _pageWidth), ("Page Height (mm)", _pageHeight),
            ("Margin Left (mm)", _marginLeft), ("Margin Top (mm)", _marginTop), ("Gap X (mm)", _gapX),
            ("Gap Y (mm)", _gapY), ("Columns", _columns), ("Rows", _rows) })
            PropertyPanel.Row(page, label, box);
        panel.Children.Add(page);
        _fit.Checked += (_, _) => page.IsEnabled = false;
        _fit.Unchecked += (_, _) => page.IsEnabled = true;

        panel.Children.Add(PropertyPanel.Buttons("OK", Accept));
        Content = panel;

        // Checking the box in Fill disables the page boxes through the handlers above.
        Fill(doc.LabelWidth, doc.LabelHeight, doc.Page);
    }

    /// <summary>
    /// Puts a size and layout into the boxes. Without a layout (a roll) the page fits the label
    /// and the page boxes keep their values.
    /// </summary>
    private void Fill(double width, double height, PageLayout? p)
    {
        Set(_width, width); Set(_height, height);
        _fit.IsChecked = p?.FitPageToLabel ?? true;
        if (p == null) return;
        Set(_pageWidth, p.PageWidth); Set(_pageHeight, p.PageHeight);
        Set(_marginLeft, p.MarginLeft); Set(_marginTop, p.MarginTop);
        Set(_gapX, p.GapX); Set(_gapY, p.GapY);
        Set(_columns, p.Columns); Set(_rows, p.Rows);
    }

    private void Accept()
    {
        Func<double, bool> size = v => v > 0 && double.IsFinite(v), gap = v => v >= 0 && double.IsFinite(v),
            count = v => v >= 1 && v <= int.MaxValue && v == Math.Floor(v);
        // The single & runs every check, so all refused boxes are marked at once. The page boxes
        // are checked even when the page fits the label, since their values are written back too.
        bool good = PropertyPanel.ParseNumber(_width, size, out var w) & PropertyPanel.ParseNumber(_height, size, out var h)
            & PropertyPanel.ParseNumber(_pageWidth, size, out var pw) & PropertyPanel.ParseNumber(_pageHeight, size, out var ph)
            & PropertyPanel.ParseNumber(_marginLeft, gap, out var ml) & PropertyPanel.ParseNumber(_marginTop, gap, out var mt)
            & PropertyPanel.ParseNumber(_gapX, gap, out var gx) & PropertyPanel.ParseNumber(_gapY, gap, out var gy)
            & PropertyPanel.ParseNumber(_columns, count, out var cols) & PropertyPanel.ParseNumber(_rows, count, out var rows);
        if (!good) return;

        _doc.LabelWidth = w;
        _doc.LabelHeight = h;
        var p = _doc.Page;
        p.FitPageToLabel = _fit.IsChecked == true;
        p.PageWidth = pw; p.PageHeight = ph;
        p.MarginLeft = ml; p.MarginTop = mt;
        p.GapX = gx; p.GapY = gy;
        p.Columns = (int)cols; p.Rows = (int)rows;
        DialogResult = true;
    }

    private static void Set(TextBox tb, double v)
    {
        tb.Text = v.ToString(CultureInfo.InvariantCulture);
        tb.Background = Brushes.White;
    }
}

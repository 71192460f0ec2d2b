using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;

namespace BarcodeLabelMaker.Views;

/// <summary>
/// The options asked by File > Export to PDF: one label per database record or plain copies, the
/// answers to the label's prompts, the serial counter the run starts from and whether the imported
/// background prints.
/// </summary>
public class ExportWindow : Window
{
    private readonly CheckBox _useDatabase = new() { Content = "One label per database record", Margin = new Thickness(6, 4, 6, 4) };
    private readonly TextBox _copies = new() { Text = "1" };
    private readonly TextBox _serial = new();
    private readonly CheckBox _background = new() { Content = "Print the imported background", Margin = new Thickness(6, 4, 6, 4) };
    private readonly Dictionary<string, TextBox> _promptBoxes = new();
    private readonly bool _showSerial;

    public bool UseDatabase { get; private set; }
    public int Copies { get; private set; } = 1;
    /// <summary>Prompt name to answer, as DataResolver.BuildRecords takes them.</summary>
    public Dictionary<string, string> Prompts { get; } = new();
    public long SerialStartOffset { get; private set; }
    public bool IncludeBackground { get; private set; }

    public ExportWindow(LabelDocument doc, bool hasData, long serialCounter)
    {
        Title = "Export to PDF";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // As with --export, the serial base is the stored counter minus one, so a counter of 1
        // prints each serial's start value first. This stays when the serial box is not shown.
        SerialStartOffset = serialCounter - 1;
        _showSerial = DataResolver.UsesSerial(doc);

        var panel = new StackPanel { Margin = new Thickness(8) };
        _useDatabase.IsEnabled = hasData;
        _useDatabase.IsChecked = hasData && DataResolver.UsesDatabase(doc);
        panel.Children.Add(_useDatabase);
        PropertyPanel.Row(panel, "Copies", _copies);

        var prompts = DataResolver.CollectPrompts(doc);
        if (prompts.Count > 0)
            PropertyPanel.Header(panel, "Prompts");
        foreach (var (name, def) in prompts)
        {
            var tb = new TextBox { Text = def };
            _promptBoxes[name] = tb;
            PropertyPanel.Row(panel, name, tb);
        }

        if (_showSerial)
        {
            _serial.Text = serialCounter.ToString(CultureInfo.InvariantCulture);
            PropertyPanel.Row(panel, "Serial counter", _serial);
            panel.Children.Add(new TextBlock
            {
                Text = "Counter 1 prints each serial's start value first.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(6, 0, 6, 4), FontSize = 11,
            });
        }

        _background.IsChecked = doc.ShowBackgroundInOutput;
        if (doc.BackgroundImageBase64 != null) panel.Children.Add(_background);

        panel.Children.Add(PropertyPanel.Buttons("Export", Accept));
        Content = panel;
    }

    private void Accept()
    {
        Func<double, bool> whole = v => v >= 1 && v <= long.MaxValue && v == Math.Floor(v);
        // Both boxes are checked before returning, so each bad one is marked at once.
        bool good = PropertyPanel.ParseNumber(_copies, v => whole(v) && v <= int.MaxValue, out var copies);
        double counter = 0;
        if (_showSerial) good &= PropertyPanel.ParseNumber(_serial, whole, out counter);
        if (!good) return;

        UseDatabase = _useDatabase.IsChecked == true;
        Copies = (int)copies;
        Prompts.Clear();
        foreach (var (name, tb) in _promptBoxes) Prompts[name] = tb.Text;
        if (_showSerial) SerialStartOffset = (long)counter - 1;
        IncludeBackground = _background.IsChecked == true;
        DialogResult = true;
    }
}

using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;

namespace BarcodeLabelMaker.Views;

/// <summary>
/// Data > Data Source (ODBC): an ODBC DSN or a typed connection string, a table or SQL query, and a
/// preview of the rows. Edits work on a copy; only OK writes them into the label's settings.
/// </summary>
public class DataSourceWindow : Window
{
    private readonly DataSourceSettings _ds;
    private readonly ComboBox _kind = new() { ItemsSource = Enum.GetValues<DataSourceKind>() };
    private readonly ComboBox _dsn = new() { IsEditable = true };
    private readonly TextBox _cs = new();
    private readonly ComboBox _drivers = new();
    private readonly TextBox _user = new();
    private readonly PasswordBox _pwd = new();
    private readonly ComboBox _table = new() { IsEditable = true };
    private readonly TextBox _sql = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = "Used instead of the table when given; the filter then does not apply." };
    private readonly TextBox _filter = new();
    private readonly TextBox _maxRows = new();
    private readonly TextBlock _msg = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 6, 6, 4) };
    private readonly DataGrid _grid = new() { IsReadOnly = true, Margin = new Thickness(6, 0, 6, 0) };
    private DataTable? _preview;

    public string? Password { get; private set; }
    public DataTable? PreviewTable { get; private set; }

    public DataSourceWindow(DataSourceSettings ds, string? password)
    {
        _ds = ds;
        Title = "Data Source (ODBC)";
        Width = 760; Height = 680;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new StackPanel();
        DockPanel.SetDock(form, Dock.Top);
        PropertyPanel.Row(form, "Kind", _kind);
        // Each DSN shows its driver and scope; TextSearch.Text makes the editable box take only the name.
        foreach (var d in OdbcService.ListDsns())
        {
            var item = new ComboBoxItem { Content = $"{d.Name} ({d.Driver}, {d.Scope})" };
            TextSearch.SetText(item, d.Name);
            _dsn.Items.Add(item);
        }
        var dsnRow = PropertyPanel.Row(form, "DSN", _dsn);
        var csRow = PropertyPanel.Row(form, "Connection", _cs);
        _drivers.ItemsSource = OdbcService.ListDrivers();
        // A picked driver replaces any Driver={...}; already in the string, so picks do not stack.
        _drivers.SelectionChanged += (_, _) =>
        {
            if (_drivers.SelectedItem is string name)
                _cs.Text = "Driver={" + name + "};" + Regex.Replace(_cs.Text, @"Driver=\{[^}]*\};?", "", RegexOptions.IgnoreCase);
        };
        var driverRow = PropertyPanel.Row(form, "Insert driver", _drivers);
        PropertyPanel.Row(form, "User", _user);
        PropertyPanel.Row(form, "Password", _pwd);

        var list = new Button { Content = "List tables", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0) };
        list.Click += (_, _) => ListTables();
        DockPanel.SetDock(list, Dock.Right);
        PropertyPanel.Row(form, "Table", new DockPanel { Children = { list, _table } });
        PropertyPanel.Row(form, "SQL", _sql);
        PropertyPanel.Row(form, "Filter (WHERE)", _filter);
        PropertyPanel.Row(form, "Max rows", _maxRows);

        var test = new Button { Content = "Test and preview", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4) };
        test.Click += (_, _) => Test();
        var buttons = PropertyPanel.Buttons("OK", Ok);
        buttons.Children.Insert(0, test);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_msg, Dock.Top);
        // The preview grid, added last, fills what the form, buttons and message leave.
        Content = new DockPanel { Margin = new Thickness(8), Children = { form, buttons, _msg, _grid } };

        // Only the rows of the chosen kind's connection are shown.
        void ShowKind()
        {
            var k = _kind.SelectedItem is DataSourceKind sk ? sk : DataSourceKind.None;
            dsnRow.Visibility = k == DataSourceKind.OdbcDsn ? Visibility.Visible : Visibility.Collapsed;
            csRow.Visibility = driverRow.Visibility = k == DataSourceKind.OdbcConnectionString ? Visibility.Visible : Visibility.Collapsed;
        }
        _kind.SelectionChanged += (_, _) => ShowKind();
        _kind.SelectedItem = ds.Kind;
        ShowKind();
        _dsn.Text = string.IsNullOrEmpty(ds.Dsn) ? Config.Current.LastDsn : ds.Dsn;
        _cs.Text = ds.ConnectionString ?? "";
        _user.Text = ds.User ?? "";
        _pwd.Password = password ?? "";
        _table.Text = ds.Table ?? "";
        _sql.Text = ds.Sql ?? "";
        _filter.Text = ds.Filter ?? "";
        _maxRows.Text = ds.MaxRows.ToString(CultureInfo.InvariantCulture);
    }

    private void Say(string text, bool error)
    {
        _msg.Text = text;
        _msg.Foreground = error ? Brushes.Firebrick : Brushes.DarkSlateGray;
    }

    /// <summary>
    /// The working copy: every box read into a new settings block, with KnownFields carried over.
    /// Null, with the box marked, when Max rows does not parse.
    /// </summary>
    private DataSourceSettings? Current()
    {
        if (!PropertyPanel.ParseNumber(_maxRows, _ => true, out var max))
        {
            Say("Max rows must be a number.", true);
            return null;
        }
        return new DataSourceSettings
        {
            Kind = _kind.SelectedItem is DataSourceKind k ? k : DataSourceKind.None,
            Dsn = Blank(_dsn.Text), ConnectionString = Blank(_cs.Text), User = Blank(_user.Text),
            Table = Blank(_table.Text), Sql = Blank(_sql.Text), Filter = Blank(_filter.Text),
            MaxRows = (int)Math.Round(max),
            KnownFields = new List<string>(_ds.KnownFields),
        };
    }

    // Empty boxes become null, as in a new label, so OK without edits leaves the JSON unchanged.
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private void ListTables()
    {
        if (Current() is not { } s) return;
        try
        {
            Cursor = Cursors.Wait;
            var names = OdbcService.ListTables(s, _pwd.Password);
            // The typed table name is put back in case the new list does not hold it.
            string typed = _table.Text;
            _table.ItemsSource = names;
            _table.Text = typed;
            Say($"{names.Count} table(s) found.", false);
        }
        catch (Exception ex) { Say(ex.Message, true); }
        finally { Cursor = null; }
    }

    private void Test()
    {
        if (Current() is not { } s) return;
        try
        {
            Cursor = Cursors.Wait;
            // No smaller limit than the settings' MaxRows: MainWindow takes this table as the loaded data.
            _preview = OdbcService.Query(s, _pwd.Password);
            _grid.ItemsSource = _preview.DefaultView;
            Say($"{_preview.Rows.Count} row(s), {_preview.Columns.Count} column(s) from: {OdbcService.EffectiveSql(s)}", false);
        }
        // A failed test also drops the earlier preview, so OK does not hand it back.
        catch (Exception ex) { _preview = null; _grid.ItemsSource = null; Say(ex.Message, true); }
        finally { Cursor = null; }
    }

    private void Ok()
    {
        if (Current() is not { } s) return;
        string? problem = s.Kind switch
        {
            DataSourceKind.OdbcDsn when s.Dsn == null => "Choose or type a DSN.",
            DataSourceKind.OdbcConnectionString when s.ConnectionString == null => "Type a connection string.",
            not DataSourceKind.None when s.Table == null && s.Sql == null => "Choose a table or type an SQL query.",
            _ => null,
        };
        if (problem != null) { Say(problem, true); return; }

        _ds.Kind = s.Kind; _ds.ConnectionString = s.ConnectionString; _ds.User = s.User;
        _ds.Table = s.Table; _ds.Sql = s.Sql; _ds.Filter = s.Filter; _ds.MaxRows = s.MaxRows;
        // The preview's columns are remembered for the field pickers.
        if (_preview != null) _ds.KnownFields = _preview.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        // The DSN box starts from the last DSN used, so it is written only for the DSN kind.
        if (s.Kind == DataSourceKind.OdbcDsn) { _ds.Dsn = s.Dsn; Config.Current.LastDsn = s.Dsn!; Config.Save(Config.Current); }
        Password = _pwd.Password;
        PreviewTable = _preview;
        DialogResult = true;
    }
}

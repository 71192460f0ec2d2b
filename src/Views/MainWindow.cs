/*
 * Runs the label designer's main window. It builds a menu, a toolbar, a tool palette, a property
 * panel and an object list around a DesignCanvas, which holds the current LabelDocument and its
 * selection. Canvas and property-panel events call MarkDirty, which compares a JSON snapshot of
 * the document with the last one and pushes the older one on the undo stack, so undo and redo swap
 * whole serialized documents. New, open, import and undo all replace the canvas document, then
 * rebuild the preview context, the object list and the title. Rows loaded through ODBC are kept in
 * a DataTable; the row at _previewRow feeds the canvas preview, and the whole table can feed PDF
 * export, which (like saving a PDF) first passes the license check.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BarcodeLabelMaker.Import;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Rendering;
using BarcodeLabelMaker.Services;
using Microsoft.Win32;

namespace BarcodeLabelMaker.Views;

public class MainWindow : Window
{
    /// <summary>
    /// Owns the current document and selection; almost every command reads and edits state through
    /// _canvas.Document and _canvas.Selection.
    /// </summary>
    private readonly DesignCanvas _canvas = new();
    private readonly PropertyPanel _props = new();
    private readonly ListBox _objectList = new();
    private readonly TextBlock _status = new();
    private readonly TextBlock _dataStatus = new();
    /// <summary>
    /// Maps each tool to its palette button so SetTool can check exactly one of them.
    /// </summary>
    private readonly Dictionary<DesignTool, ToggleButton> _toolButtons = new();
    /// <summary>
    /// Both stacks hold complete JSON snapshots of the document, not individual edits; MarkDirty
    /// keeps the undo stack at 200 entries at most.
    /// </summary>
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// An in-window clipboard of cloned objects, separate from the system clipboard. Paste shifts
    /// these clones on every use.
    /// </summary>
    private List<LabelObject> _clipboard = new();
    /// <summary>
    /// True while code is changing the object list's selection, so the list's SelectionChanged
    /// handler does not copy that change back to the canvas and loop.
    /// </summary>
    private bool _syncingList;
    /// <summary>
    /// The JSON of the document as last recorded. MarkDirty compares against it, and NewDocument,
    /// OpenFile and Restore reset it whenever the document is replaced.
    /// </summary>
    private string? _lastSnapshot;

    /// <summary>
    /// Null for a new or imported label, which makes Save ask for a file name.
    /// </summary>
    private string? _path;
    private bool _dirty;
    /// <summary>
    /// Rows from the last data load or from the data source dialog's preview; null means nothing is
    /// loaded. Replacing the document or changing the data settings drops them.
    /// </summary>
    private DataTable? _dataRows;
    /// <summary>
    /// Kept for the session and handed to both the data source dialog and each ODBC query.
    /// </summary>
    private string? _dbPassword;
    /// <summary>
    /// Zero-based index of the record shown on the canvas; StepPreview and UpdatePreviewContext
    /// clamp it into the row range.
    /// </summary>
    private int _previewRow;

    public MainWindow()
    {
        Title = "Barcode Label Maker (Beta)";
        // A failed icon load is logged and ignored, so a missing resource does not stop the window
        // from opening.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/app.ico")); }
        catch (Exception ex) { AppPaths.Log("icon: " + ex.Message); }
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The layout must exist before NewDocument runs below, because ZoomToFit looks for the
        // canvas's parent ScrollViewer.
        Content = BuildLayout();

        var cfg = Config.Current;
        // Zoom is in device-independent pixels per millimetre (SetZoom shows it as a percentage).
        // A stored zoom of zero or less falls back to 6.0, about 159%. NewDocument's ZoomToFit
        // replaces this value once layout has run.
        _canvas.Zoom = cfg.Zoom > 0 ? cfg.Zoom : 6.0;
        _canvas.GridMm = cfg.GridMm;
        _canvas.SnapToGrid = cfg.SnapToGrid;
        _canvas.SelectionChanged += OnSelectionChanged;
        // Any change made on the canvas goes through MarkDirty, which also records the undo
        // snapshot, and then rebuilds the object list.
        _canvas.DocumentChanged += () => { MarkDirty(); RefreshObjectList(); };
        // A placing tool works once and then reverts to Select. After a Picture placement,
        // PickImage acts only if the selection is then a single ImageObject.
        _canvas.ToolUsed += t =>
        {
            SetTool(DesignTool.Select);
            if (t == DesignTool.Image) PickImage();
        };
        _canvas.ObjectDoubleClicked += _ => _props.Focus();
        _props.ValueChanged += () => { MarkDirty(); _canvas.InvalidateLayout(); RefreshObjectList(); };
        // The property panel lists the loaded table's column names when rows are loaded, and
        // otherwise the field names stored in the document's data settings.
        _props.FieldNamesProvider = () => _dataRows != null
            ? _dataRows.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
            : _canvas.Document.Data.KnownFields;

        // Runs after the handlers are attached, so the window always starts with a blank label at
        // the configured default size.
        NewDocument();
        // Closing is cancelled when the user cancels the save prompt, or when the chosen save
        // leaves the label unsaved. View settings are written only when closing goes ahead.
        Closing += (_, e) =>
        {
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            SaveConfig();
        };
        AllowDrop = true;
        // Only the first dropped file is opened. Like the menu commands, a drop asks about unsaved
        // changes first.
        Drop += (_, e) =>
        {
            // GetData returns nothing usable for drops that are not files, so the pattern match
            // fails and nothing happens.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 && ConfirmDiscard())
                OpenFile(files[0]);
        };
    }

    private UIElement BuildLayout()
    {
        // The DockPanel places children in the order they are added, and the last child (the
        // canvas scroller) fills whatever space remains.
        var root = new DockPanel();
        root.Children.Add(BuildMenu());
        root.Children.Add(BuildToolbar());
        var status = new DockPanel { Background = SystemColors.ControlBrush, Margin = new Thickness(0) };
        DockPanel.SetDock(status, Dock.Bottom);
        _status.Margin = new Thickness(8, 3, 8, 3);
        _dataStatus.Margin = new Thickness(8, 3, 8, 3);
        _dataStatus.Foreground = Brushes.DarkSlateGray;
        // _dataStatus is docked right and added first, so _status, the last child, fills the rest
        // of the status bar.
        DockPanel.SetDock(_dataStatus, Dock.Right);
        status.Children.Add(_dataStatus);
        status.Children.Add(_status);
        root.Children.Add(status);

        var tools = new StackPanel { Width = 92, Background = SystemColors.ControlLightBrush };
        DockPanel.SetDock(tools, Dock.Left);
        tools.Children.Add(new TextBlock { Text = "Tools", FontWeight = FontWeights.Bold, Margin = new Thickness(8, 8, 8, 4) });
        // One toggle button per DesignTool value, captioned with the enum name and tagged with the
        // tool.
        foreach (DesignTool tool in Enum.GetValues<DesignTool>())
        {
            var t = tool;
            var btn = new ToggleButton
            {
                Content = t.ToString(),
                Margin = new Thickness(6, 2, 6, 2),
                Padding = new Thickness(4),
                Tag = t,
            };
            btn.Click += (_, _) => SetTool(t);
            _toolButtons[t] = btn;
            tools.Children.Add(btn);
        }
        tools.Children.Add(new TextBlock
        {
            Text = "Drag on the label to place. Click for a default size.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 8, 8, 4),
            FontSize = 11,
            Foreground = Brushes.DimGray,
        });
        root.Children.Add(tools);

        // The right column stacks the property panel (star row), a 4 px splitter and a 180 px
        // object list; the splitter lets the user trade height between them.
        var right = new Grid { Width = 320, Background = SystemColors.ControlLightLightBrush };
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(180) });
        DockPanel.SetDock(right, Dock.Right);

        var propScroll = new ScrollViewer { Content = _props, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        right.Children.Add(propScroll);

        var splitter = new GridSplitter
        {
            Height = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = SystemColors.ControlDarkBrush,
        };
        Grid.SetRow(splitter, 1);
        right.Children.Add(splitter);

        var list = new DockPanel();
        Grid.SetRow(list, 2);
        var hdr = new TextBlock { Text = "Objects (top = back)", FontWeight = FontWeights.Bold, Margin = new Thickness(6, 4, 6, 2) };
        DockPanel.SetDock(hdr, Dock.Top);
        list.Children.Add(hdr);
        // Extended mode allows Ctrl and Shift multi-select, which the handler below mirrors into
        // the canvas selection.
        _objectList.SelectionMode = SelectionMode.Extended;
        _objectList.SelectionChanged += (_, _) =>
        {
            // Skips changes made by OnSelectionChanged or RefreshObjectList, which set this flag
            // while they rewrite the list.
            if (_syncingList) return;
            // The list's selection replaces the canvas selection outright. Objects are found
            // through each item's Tag.
            _canvas.Selection.Clear();
            foreach (var item in _objectList.SelectedItems)
                if (item is ListBoxItem li && li.Tag is LabelObject o)
                    _canvas.Selection.Add(o);
            _canvas.InvalidateVisual();
            OnSelectionChanged();
        };
        list.Children.Add(_objectList);
        right.Children.Add(list);

        root.Children.Add(right);

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
        };
        scroll.Content = _canvas;
        // Ctrl+wheel zooms 15% per notch (6.0 becomes 6.9 up, or about 5.22 down). Handling the
        // event in the preview phase stops the scroller from also scrolling.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            SetZoom(_canvas.Zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15));
            e.Handled = true;
        };
        root.Children.Add(scroll);
        return root;
    }

    // ---------- Menu ----------
    private MenuItem Item(string header, Action action, string? gesture = null,
        Key key = Key.None, ModifierKeys mods = ModifierKeys.None)
    {
        // The gesture string is display text only. A real shortcut exists only when a key is
        // passed; it is registered as a window KeyBinding, so it works while the menu is closed.
        // Items such as Delete show "Del" but get no binding here.
        var mi = new MenuItem { Header = header, InputGestureText = gesture };
        mi.Click += (_, _) => action();
        if (key != Key.None)
            InputBindings.Add(new KeyBinding(new RelayCommand(action), key, mods));
        return mi;
    }

    private Menu BuildMenu()
    {
        var menu = new Menu();
        DockPanel.SetDock(menu, Dock.Top);

        var file = new MenuItem { Header = "_File" };
        file.Items.Add(Item("_New", () => { if (ConfirmDiscard()) NewDocument(); }, "Ctrl+N", Key.N, ModifierKeys.Control));
        file.Items.Add(Item("_Open...", () => { if (ConfirmDiscard()) OpenDialog(); }, "Ctrl+O", Key.O, ModifierKeys.Control));
        file.Items.Add(Item("_Import Label File...", ImportBtwDialog));
        var recent = new MenuItem { Header = "_Recent" };
        // The Recent list is rebuilt from the config each time the submenu opens, so files opened
        // or saved since startup appear.
        recent.SubmenuOpened += (_, _) =>
        {
            recent.Items.Clear();
            foreach (var p in Config.Current.RecentFiles)
            {
                var path = p;
                recent.Items.Add(Item(path, () => { if (ConfirmDiscard()) OpenFile(path); }));
            }
            if (recent.Items.Count == 0) recent.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
        };
        // A placeholder child is needed for the item to act as a submenu header at all. Without it
        // WPF never raises SubmenuOpened.
        recent.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
        file.Items.Add(recent);
        file.Items.Add(new Separator());
        file.Items.Add(Item("_Save", () => Save(false), "Ctrl+S", Key.S, ModifierKeys.Control));
        file.Items.Add(Item("Save _As...", () => Save(true)));
        file.Items.Add(new Separator());
        file.Items.Add(Item("_Export to PDF...", ExportPdf, "Ctrl+P", Key.P, ModifierKeys.Control));
        file.Items.Add(new Separator());
        file.Items.Add(Item("E_xit", Close));
        menu.Items.Add(file);

        var edit = new MenuItem { Header = "_Edit" };
        edit.Items.Add(Item("_Undo", Undo, "Ctrl+Z", Key.Z, ModifierKeys.Control));
        edit.Items.Add(Item("_Redo", Redo, "Ctrl+Y", Key.Y, ModifierKeys.Control));
        edit.Items.Add(new Separator());
        // Cut copies into the in-window clipboard before deleting, so the objects can be pasted
        // back.
        edit.Items.Add(Item("Cu_t", () => { Copy(); _canvas.DeleteSelection(); }, "Ctrl+X", Key.X, ModifierKeys.Control));
        edit.Items.Add(Item("_Copy", Copy, "Ctrl+C", Key.C, ModifierKeys.Control));
        edit.Items.Add(Item("_Paste", Paste, "Ctrl+V", Key.V, ModifierKeys.Control));
        // Duplicate goes through the clipboard, so it replaces whatever was copied before;
        // repeated presses keep stepping 2 mm further.
        edit.Items.Add(Item("_Duplicate", () => { Copy(); Paste(); }, "Ctrl+D", Key.D, ModifierKeys.Control));
        edit.Items.Add(Item("_Delete", _canvas.DeleteSelection, "Del"));
        edit.Items.Add(Item("Select _All", _canvas.SelectAll, "Ctrl+A", Key.A, ModifierKeys.Control));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Bring to _Front", () => Reorder(true),
            "Ctrl+Shift+F", Key.F, ModifierKeys.Control | ModifierKeys.Shift));
        edit.Items.Add(Item("Send to _Back", () => Reorder(false),
            "Ctrl+Shift+B", Key.B, ModifierKeys.Control | ModifierKeys.Shift));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Rotate 90° clockwise", () => Rotate(90), "Ctrl+R", Key.R, ModifierKeys.Control));
        // The mode numbers match the switch in Align: 0 left edges, 1 top edges, 2 horizontal
        // centre on the label, 3 vertical centre on the label.
        edit.Items.Add(Item("Align left edges", () => Align(0)));
        edit.Items.Add(Item("Align top edges", () => Align(1)));
        edit.Items.Add(Item("Center horizontally on label", () => Align(2)));
        edit.Items.Add(Item("Center vertically on label", () => Align(3)));
        menu.Items.Add(edit);

        var view = new MenuItem { Header = "_View" };
        // OemPlus and OemMinus are the main-keyboard keys, and D0 is the top-row zero; numeric
        // keypad keys are not bound.
        view.Items.Add(Item("Zoom _In", () => SetZoom(_canvas.Zoom * 1.25), "Ctrl++", Key.OemPlus, ModifierKeys.Control));
        view.Items.Add(Item("Zoom _Out", () => SetZoom(_canvas.Zoom / 1.25), "Ctrl+-", Key.OemMinus, ModifierKeys.Control));
        view.Items.Add(Item("Zoom to _Fit", ZoomToFit, "Ctrl+0", Key.D0, ModifierKeys.Control));
        view.Items.Add(new Separator());
        var grid = new MenuItem { Header = "Show _Grid", IsCheckable = true, IsChecked = true };
        grid.Click += (_, _) => { _canvas.ShowGrid = grid.IsChecked; _canvas.InvalidateVisual(); };
        view.Items.Add(grid);
        // Starts from the configured snap setting, the same value the constructor applied to the
        // canvas.
        var snap = new MenuItem { Header = "_Snap to Grid", IsCheckable = true, IsChecked = Config.Current.SnapToGrid };
        snap.Click += (_, _) => _canvas.SnapToGrid = snap.IsChecked;
        view.Items.Add(snap);
        var gridSize = new MenuItem { Header = "Grid Size" };
        // Grid sizes in millimetres. 2.54 mm is a tenth of an inch.
        foreach (double gv in new[] { 0.5, 1, 2, 2.54, 5 })
        {
            var v = gv;
            gridSize.Items.Add(Item($"{v} mm", () => { _canvas.GridMm = v; _canvas.InvalidateVisual(); }));
        }
        view.Items.Add(gridSize);
        var bg = new MenuItem { Header = "Show imported _Background", IsCheckable = true, IsChecked = true };
        bg.Click += (_, _) => { _canvas.ShowBackground = bg.IsChecked; _canvas.InvalidateVisual(); };
        view.Items.Add(bg);
        // Does nothing when the document has no imported background.
        view.Items.Add(Item("Remove imported background", () =>
        {
            if (_canvas.Document.BackgroundImageBase64 != null)
            {
                PushUndo();
                _canvas.Document.BackgroundImageBase64 = null;
                MarkDirty();
                _canvas.InvalidateVisual();
            }
        }));
        view.Items.Add(new Separator());
        view.Items.Add(Item("Preview _next record", () => StepPreview(1), "F6", Key.F6));
        view.Items.Add(Item("Preview _previous record", () => StepPreview(-1), "F5", Key.F5));
        menu.Items.Add(view);

        var label = new MenuItem { Header = "_Label" };
        label.Items.Add(Item("Label and Page _Setup...", LabelSetup, "F4", Key.F4));
        label.Items.Add(Item("Import notes...", ShowImportNotes));
        menu.Items.Add(label);

        var data = new MenuItem { Header = "_Data" };
        data.Items.Add(Item("_Data Source (ODBC)...", DataSourceDialog, "F7", Key.F7));
        data.Items.Add(Item("_Reload data", () => LoadData(true), "F8", Key.F8));
        // Drops only the loaded rows and returns the preview to placeholders; the data source
        // settings stay in the document.
        data.Items.Add(Item("_Clear loaded data", () => { _dataRows = null; _previewRow = 0; UpdatePreviewContext(); }));
        menu.Items.Add(data);

        var help = new MenuItem { Header = "_Help" };
        help.Items.Add(Item("Quick _guide", ShowGuide, "F1", Key.F1));
        help.Items.Add(Item("_License and trial...", ShowLicense));
        help.Items.Add(Item("License _agreement (EULA)...", () =>
        {
            var w = new Window { Title = "License agreement", Width = 720, Height = 600, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            w.Content = new TextBox { Text = EulaWindow.EulaText(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(8),
                FontFamily = new FontFamily("Consolas"), FontSize = 12 };
            w.Show();
        }));
        help.Items.Add(new Separator());
        help.Items.Add(Item("Open _log folder", () =>
        {
            // Opens the log folder through the shell. Any failure is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.LogsDir) { UseShellExecute = true }); }
            catch { }
        }));
        help.Items.Add(Item("_About", () => MessageBox.Show(this,
            $"Barcode Label Maker (Beta) {typeof(App).Assembly.GetName().Version}\n" +
            "Copyright (c) 2026 QuameRio Software LLC\n\n" +
            LicenseService.Check().Summary + "\n\n" +
            "Self-contained label designer: design labels with text, lines, boxes, pictures and barcodes, " +
            "bind fields to ODBC data sources, export to PDF.\n\n" +
            "Barcodes: ZXing.Net (Apache 2.0). PDF: PDFsharp (MIT). Signatures: BouncyCastle (MIT).\n" +
            "Files and settings are kept beside the program:\n" + AppPaths.ExeDir,
            "About")));
        menu.Items.Add(help);
        return menu;
    }

    /// <summary>
    /// The toolbar buttons call the same actions as the menu items. The shortcuts in their tooltips
    /// work through the menu's key bindings, not through these buttons.
    /// </summary>
    private ToolBarTray BuildToolbar()
    {
        Button B(string text, Action a, string tip)
        {
            var b = new Button { Content = text, Padding = new Thickness(6, 2, 6, 2), ToolTip = tip };
            b.Click += (_, _) => a();
            return b;
        }
        var tb = new ToolBar();
        var tray = new ToolBarTray { ToolBars = { tb } };
        DockPanel.SetDock(tray, Dock.Top);
        tb.Items.Add(B("New", () => { if (ConfirmDiscard()) NewDocument(); }, "New label (Ctrl+N)"));
        tb.Items.Add(B("Open", () => { if (ConfirmDiscard()) OpenDialog(); }, "Open a label (Ctrl+O)"));
        tb.Items.Add(B("Save", () => Save(false), "Save (Ctrl+S)"));
        tb.Items.Add(new Separator());
        tb.Items.Add(B("Export PDF", ExportPdf, "Export labels to PDF (Ctrl+P)"));
        tb.Items.Add(new Separator());
        tb.Items.Add(B("Label Setup", LabelSetup, "Label size and sheet layout (F4)"));
        tb.Items.Add(B("Data Source", DataSourceDialog, "ODBC data source (F7)"));
        tb.Items.Add(new Separator());
        tb.Items.Add(B("Undo", Undo, "Ctrl+Z"));
        tb.Items.Add(B("Redo", Redo, "Ctrl+Y"));
        tb.Items.Add(new Separator());
        tb.Items.Add(B("Zoom -", () => SetZoom(_canvas.Zoom / 1.25), "Ctrl+-"));
        tb.Items.Add(B("Zoom +", () => SetZoom(_canvas.Zoom * 1.25), "Ctrl++"));
        tb.Items.Add(B("Fit", ZoomToFit, "Ctrl+0"));
        tb.Items.Add(new Separator());
        tb.Items.Add(B("< Rec", () => StepPreview(-1), "Preview previous record (F5)"));
        tb.Items.Add(B("Rec >", () => StepPreview(1), "Preview next record (F6)"));
        return tray;
    }

    /// <summary>
    /// Resets every piece of per-document state before handing the canvas a new label sized from
    /// the config defaults.
    /// </summary>
    private void NewDocument()
    {
        var cfg = Config.Current;
        var doc = new LabelDocument { LabelWidth = cfg.DefaultLabelWidth, LabelHeight = cfg.DefaultLabelHeight };
        _path = null;
        _dirty = false;
        _undo.Clear();
        _redo.Clear();
        _dataRows = null;
        _previewRow = 0;
        _canvas.SetDocument(doc);
        // The first snapshot is taken from the untouched document, so the first edit can be undone
        // back to it.
        _lastSnapshot = doc.ToJson();
        UpdatePreviewContext();
        RefreshObjectList();
        UpdateTitle();
        ZoomToFit();
    }

    private void OpenDialog()
    {
        // The initial folder is the last label folder, then the labels folder; if neither exists,
        // the dialog uses its own default.
        var dlg = new OpenFileDialog
        {
            Filter = "Label files (*.pdf;*.lbl;*.btw)|*.pdf;*.lbl;*.btw|PDF label (*.pdf)|*.pdf|Label design (*.lbl)|*.lbl|All files|*.*",
            InitialDirectory = FirstExisting(Config.Current.LastLabelFolder, AppPaths.LabelsDir),
        };
        if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
    }

    private void ImportBtwDialog()
    {
        // This item is not wrapped in a ConfirmDiscard call by the menu, so it asks about unsaved
        // changes here.
        if (!ConfirmDiscard()) return;
        var dlg = new OpenFileDialog { Filter = "Label files (*.btw)|*.btw|All files|*.*" };
        if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
    }

    public void OpenFile(string path)
    {
        try
        {
            LabelDocument doc;
            bool imported = false;
            // A path is imported when it ends in .btw or when BtwImporter.IsBtw accepts it. The ||
            // means IsBtw is not called for a .btw extension.
            if (path.EndsWith(".btw", StringComparison.OrdinalIgnoreCase) || BtwImporter.IsBtw(path))
            {
                doc = BtwImporter.Import(path);
                imported = true;
            }
            else doc = LabelDocument.Load(path);
            // An imported label gets no path and starts dirty, so Save asks for a new file and
            // closing prompts. The source file is also kept out of the recent list.
            _path = imported ? null : path;
            _dirty = imported;
            _undo.Clear();
            _redo.Clear();
            _dataRows = null;
            _previewRow = 0;
            _canvas.SetDocument(doc);
            _lastSnapshot = doc.ToJson();
            UpdatePreviewContext();
            RefreshObjectList();
            UpdateTitle();
            ZoomToFit();
            // The folder is remembered for imports as well as opens.
            Config.Current.LastLabelFolder = Path.GetDirectoryName(path) ?? "";
            if (!imported) Config.AddRecent(path);
            _status.Text = (imported ? "Imported " : "Opened ") + Path.GetFileName(path);
            if (imported) ShowImportNotes();
        }
        catch (Exception ex)
        {
            // Loading happens before any window state changes, so a file that fails to load leaves
            // the current label untouched.
            AppPaths.Log("Open failed: " + ex);
            MessageBox.Show(this, "Could not open the file:\n" + ex.Message, "Open", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A .lbl file always saves. Any other extension is written as a PDF that also carries the
    /// design, and that needs a valid trial or license. The path chosen in the dialog becomes the
    /// label's path only once the file is written.
    /// </summary>
    private void Save(bool saveAs)
    {
        var path = _path;
        if (path == null || saveAs)
        {
            // The dialog appears for a label with no path and for Save As. It suggests the current
            // file's name, or the sanitized title for a new label.
            var dlg = new SaveFileDialog
            {
                // The PDF carries the design too, so it reopens in the editor.
                Filter = "PDF label (*.pdf)|*.pdf|Label design (*.lbl)|*.lbl",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = _path != null ? Path.GetFileNameWithoutExtension(_path) : SafeFileName(_canvas.Document.Title),
                InitialDirectory = FirstExisting(Path.GetDirectoryName(_path ?? "") ?? "",
                    Config.Current.LastLabelFolder, AppPaths.LabelsDir),
            };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }
        // Any extension other than .lbl, including a name typed without .pdf, takes the PDF
        // branch.
        bool lbl = path.EndsWith(".lbl", StringComparison.OrdinalIgnoreCase);
        if (!lbl && !EnsureCanExport())
        {
            // License removed after the label was created: never silently lose
            // work. The .lbl design file always saves.
            MessageBox.Show(this, "Saving a PDF label needs a valid trial or license.\n\n" +
                "To keep your work, use File > Save As and choose \"Label design (*.lbl)\".",
                "Save", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The PDF is drawn with the current preview record, or with a placeholder context when
            // the canvas has no preview.
            if (lbl)
                _canvas.Document.Save(path);
            else
                PdfExporter.SaveDocument(_canvas.Document,
                    _canvas.Preview ?? PdfExporter.PlaceholderContext(_canvas.Document), path);
            // The path and the saved state change only after a successful write. A failed write
            // leaves the label dirty, so ConfirmDiscard then refuses to discard it.
            _path = path;
            _dirty = false;
            UpdateTitle();
            Config.Current.LastLabelFolder = Path.GetDirectoryName(_path) ?? "";
            Config.AddRecent(_path);
            _status.Text = "Saved " + _path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Save failed: " + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', and uses "label" for a
    /// blank title; for example "A/B: test" becomes "A_B_ test".
    /// </summary>
    private static string SafeFileName(string s) =>
        string.Concat((string.IsNullOrWhiteSpace(s) ? "label" : s)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Returns the first non-empty folder that exists, or "" so the dialog falls back to its own
    /// default.
    /// </summary>
    private static string FirstExisting(params string[] dirs) =>
        dirs.FirstOrDefault(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)) ?? "";

    private bool ConfirmDiscard()
    {
        if (!_dirty) return true;
        var r = MessageBox.Show(this, "Save changes to the current label?", "Barcode Label Maker",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) return false;
        // Choosing Yes saves. If the save dialog is cancelled or the write fails, _dirty stays
        // true, and the caller is told not to continue.
        if (r == MessageBoxResult.Yes) { Save(false); return !_dirty; }
        return true;
    }

    private void MarkDirty()
    {
        _dirty = true;
        UpdateTitle();
        // Snapshot-based undo: coalesces drags and slider changes.
        var json = _canvas.Document.ToJson();
        // Identical JSON, such as a click that moves nothing, adds no undo entry.
        if (json != _lastSnapshot)
        {
            if (_lastSnapshot != null)
            {
                _undo.Push(_lastSnapshot);
                // Once the stack reaches 201 entries, it is rebuilt from the 200 newest. Take
                // reads from the top (newest first), Reverse puts the oldest first, and re-pushing
                // restores the order, so the oldest snapshot is dropped.
                if (_undo.Count > 200)
                {
                    var kept = _undo.Take(200).Reverse().ToList();
                    _undo.Clear();
                    foreach (var k in kept) _undo.Push(k);
                }
            }
            _lastSnapshot = json;
            // A new change makes the redo history unreachable, so it is cleared.
            _redo.Clear();
        }
    }
    private void PushUndo() { }

    private void UpdateTitle()
    {
        var lic = LicenseService.Check();
        // For example, a modified label titled "Shipping" saved as a.lbl shows "*Shipping - a.lbl
        // - Barcode Label Maker (Beta) [summary]". The license is checked again on every call.
        Title = (_dirty ? "*" : "") + _canvas.Document.Title + (_path != null ? " - " + Path.GetFileName(_path) : "")
            + " - Barcode Label Maker (Beta) [" + lic.Summary + "]";
    }

    private void ShowLicense()
    {
        // The dialog is modal, and the title is refreshed afterwards because the license summary
        // may have changed.
        var dlg = new LicenseWindow(LicenseService.Check(), false) { Owner = this };
        dlg.ShowDialog();
        UpdateTitle();
    }

    /// <summary>
    /// Export/PDF-save gate. The designer always works; PDF output needs a
    /// valid trial or license (LicenseService). Opens the license window so
    /// the user can enter one, then re-checks.
    /// </summary>
    private bool EnsureCanExport()
    {
        var lic = LicenseService.Check();
        if (LicenseService.CanExport(lic)) return true;
        // The license window opens only when export is refused; the check runs again after it
        // closes, so a license entered there counts at once.
        new LicenseWindow(lic, false) { Owner = this }.ShowDialog();
        lic = LicenseService.Check();
        UpdateTitle();
        return LicenseService.CanExport(lic);
    }

    private void SaveConfig()
    {
        // Stores the canvas view settings; the constructor calls this only when the window
        // actually closes.
        var cfg = Config.Current;
        cfg.Zoom = _canvas.Zoom;
        cfg.GridMm = _canvas.GridMm;
        cfg.SnapToGrid = _canvas.SnapToGrid;
        Config.Save(cfg);
    }

    // ---------- Export / data ----------

    private void ExportPdf()
    {
        var doc = _canvas.Document;
        // A label with no objects and no background is refused before the license check.
        if (doc.Objects.Count == 0 && doc.BackgroundImageBase64 == null)
        { MessageBox.Show(this, "The label is empty.", "Export"); return; }
        if (!EnsureCanExport()) return;
        // Tells the export dialog whether the label has a data source, so a database option can be
        // offered.
        bool hasData = doc.Data.Kind != DataSourceKind.None;
        var dlg = new ExportWindow(doc, hasData, Config.Current.SerialCounter) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        DataTable? rows = null;
        if (dlg.UseDatabase)
        {
            // Rows are loaded on demand. If the load fails, LoadData has already shown the error
            // and the export stops here.
            if (_dataRows == null) LoadData(false);
            if (_dataRows == null) return;
            rows = _dataRows;
        }
        // Rows are passed only when the user chose the database; otherwise rows is null and the
        // records come from copies, prompts and the serial offset.
        var records = DataResolver.BuildRecords(doc, rows, dlg.Copies, dlg.Prompts, dlg.SerialStartOffset);

        // Initial folder: the last PDF folder, then the label's folder (none for an unsaved
        // label), then the labels folder.
        var sfd = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = SafeFileName(doc.Title) + ".pdf",
            InitialDirectory = FirstExisting(Config.Current.LastPdfFolder,
                Path.GetDirectoryName(_path) ?? "", AppPaths.LabelsDir),
        };
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            Cursor = Cursors.Wait;
            int pages = PdfExporter.Export(doc, records, sfd.FileName, dlg.IncludeBackground);
            Config.Current.LastPdfFolder = Path.GetDirectoryName(sfd.FileName) ?? "";
            // The serial counter moves on only when the label uses serial numbers. For example, an
            // offset of 4 and 10 records store 15.
            if (DataResolver.UsesSerial(doc))
                Config.Current.SerialCounter = dlg.SerialStartOffset + 1 + records.Count;
            // The new counter and folder are written to disk at once, not only on close.
            Config.Save(Config.Current);
            _status.Text = $"Exported {records.Count} label(s) on {pages} page(s) to {sfd.FileName}";
            AppPaths.Log(_status.Text);
            if (MessageBox.Show(this, _status.Text + "\n\nOpen the PDF now?", "Export complete",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppPaths.Log("Export failed: " + ex);
            MessageBox.Show(this, "Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Cursor = null; }
    }

    private void DataSourceDialog()
    {
        var ds = _canvas.Document.Data;
        // The dialog edits the same settings object, so a serialized copy taken before it opens is
        // the only way to detect a change.
        string before = System.Text.Json.JsonSerializer.Serialize(ds);
        var dlg = new DataSourceWindow(ds, _dbPassword) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The password is kept even when the settings themselves are unchanged.
            _dbPassword = dlg.Password;
            // Changed settings drop the rows loaded from the old ones, so switching to none drops
            // any loaded rows.
            if (System.Text.Json.JsonSerializer.Serialize(ds) != before) { MarkDirty(); _dataRows = null; }
            // A preview table from the dialog is used as the loaded data only while a data source
            // is set.
            if (dlg.PreviewTable != null && ds.Kind != DataSourceKind.None)
            {
                _dataRows = dlg.PreviewTable;
                _previewRow = 0;
            }
            UpdatePreviewContext();
            // Re-targets a single selected object, so its property editor sees the updated field
            // names.
            if (_canvas.Selection.Count == 1) _props.SetTarget(_canvas.Selection[0]);
        }
    }

    private void LoadData(bool interactive)
    {
        var ds = _canvas.Document.Data;
        // The interactive flag only controls the "no data source" message; query errors are always
        // shown.
        if (ds.Kind == DataSourceKind.None)
        {
            if (interactive) MessageBox.Show(this, "No data source configured. Use Data > Data Source.", "Data");
            return;
        }
        try
        {
            Cursor = Cursors.Wait;
            _dataRows = OdbcService.Query(ds, _dbPassword);
            // Column names are written back into the data settings, so the field list and
            // placeholders still have them after the rows are cleared.
            ds.KnownFields = _dataRows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            _previewRow = 0;
            UpdatePreviewContext();
            _status.Text = $"Loaded {_dataRows.Rows.Count} records.";
        }
        catch (Exception ex)
        {
            // A failed load drops any rows from an earlier load rather than keeping stale data.
            _dataRows = null;
            AppPaths.Log("LoadData: " + ex);
            MessageBox.Show(this, "Could not load data:\n" + ex.Message +
                "\n\nIf the driver asks for a password, open Data Source and enter it.",
                "Data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Cursor = null; }
    }

    private void StepPreview(int delta)
    {
        // Stepping with no rows loaded tries a load first, and gives up if there is still nothing.
        if (_dataRows == null || _dataRows.Rows.Count == 0)
        {
            LoadData(true);
            if (_dataRows == null || _dataRows.Rows.Count == 0) return;
        }
        // Clamped at both ends: with 5 rows, stepping past row 4 stays on row 4, and stepping back
        // from row 0 stays on 0.
        _previewRow = Math.Clamp(_previewRow + delta, 0, _dataRows!.Rows.Count - 1);
        UpdatePreviewContext();
    }

    private void UpdatePreviewContext()
    {
        var doc = _canvas.Document;
        // Field lookups ignore case, so a binding to "sku" finds a column named "SKU".
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_dataRows != null && _dataRows.Rows.Count > 0)
        {
            // Clamped again because _previewRow can point past the end after a reload returns
            // fewer rows.
            var row = _dataRows.Rows[Math.Clamp(_previewRow, 0, _dataRows.Rows.Count - 1)];
            // Database nulls come back as DBNull, whose text is empty, so they show as blank.
            foreach (DataColumn c in _dataRows.Columns) fields[c.ColumnName] = row[c]?.ToString() ?? "";
            _dataStatus.Text = $"Record {_previewRow + 1} of {_dataRows.Rows.Count}";
        }
        else
        {
            // Without rows, each known field shows as its bracketed name, such as "[Name]".
            foreach (var f in doc.Data.KnownFields) fields[f] = "[" + f + "]";
            _dataStatus.Text = doc.Data.Kind == DataSourceKind.None ? "No data source" : "Data source set, not loaded (F8)";
        }
        // Each prompt previews its default text, or its bracketed name when the default is empty.
        var prompts = DataResolver.CollectPrompts(doc)
            .ToDictionary(p => p.Name, p => p.Default.Length > 0 ? p.Default : "[" + p.Name + "]");
        // SerialBase is one less than the stored counter.
        _canvas.Preview = new RecordContext
        {
            Index = _previewRow,
            Fields = fields,
            Prompts = prompts,
            SerialBase = Config.Current.SerialCounter - 1,
        };
        _canvas.InvalidateVisual();
    }

    // ---------- Editing helpers ----------

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the redo stack before the snapshot is restored, so Redo
        // returns to it.
        _redo.Push(_canvas.Document.ToJson());
        Restore(_undo.Pop());
    }
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(_canvas.Document.ToJson());
        Restore(_redo.Pop());
    }
    private void Restore(string json)
    {
        var doc = LabelDocument.FromJson(json);
        _canvas.SetDocument(doc);
        // Restoring resets the comparison point, so the next MarkDirty does not push the restored
        // state a second time.
        _lastSnapshot = json;
        // A restored state always counts as unsaved, even when it matches the file on disk.
        _dirty = true;
        UpdateTitle();
        UpdatePreviewContext();
        RefreshObjectList();
    }

    private void PickImage()
    {
        // Only a single selected picture, normally the one just placed with the Picture tool, is
        // filled in.
        if (_canvas.Selection.Count != 1 || _canvas.Selection[0] is not ImageObject img) return;
        var dlg = new OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true)
        {
            // Cancelling the file dialog removes the just-placed picture, so no empty picture
            // stays on the label.
            _canvas.DeleteSelection();
            return;
        }
        try
        {
            // The chosen file is converted to PNG and embedded as base64. The source path is
            // recorded alongside it.
            var png = ImageHelper.ToPng(File.ReadAllBytes(dlg.FileName));
            img.ImageBase64 = Convert.ToBase64String(png);
            img.SourcePath = dlg.FileName;
            var src = ImageHelper.Decode(png);
            // A width under 1.6 mm is resized to half the label width (at most 30 mm), with the
            // height taken from the pixel ratio. A 100 mm label and a 400×200 px image give 30 ×
            // 15 mm.
            if (src != null && img.Width < 1.6)
            {
                img.Width = Math.Min(30, _canvas.Document.LabelWidth / 2);
                img.Height = Math.Round(img.Width * src.PixelHeight / src.PixelWidth, 2);
            }
            MarkDirty();
            _canvas.InvalidateVisual();
            _props.SetTarget(img);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not load the image: " + ex.Message, "Picture");
        }
    }

    private void Copy()
    {
        // Stores clones, so later edits to the originals do not change what gets pasted.
        _clipboard = _canvas.Selection.Select(o => o.CloneObject()).ToList();
        _status.Text = $"{_clipboard.Count} object(s) copied.";
    }

    /// <summary>
    /// Each paste moves the clipboard's copies on by 2 mm and clones them again, so repeated pastes
    /// do not stack exactly on top of each other. The pasted objects become the new selection.
    /// </summary>
    private void Paste()
    {
        if (_clipboard.Count == 0) return;
        PushUndo();
        _canvas.Selection.Clear();
        foreach (var src in _clipboard)
        {
            // The shift is applied to the stored clones themselves, so each later paste lands
            // another 2 mm further along.
            src.X += 2;
            src.Y += 2;
            var c = src.CloneObject();
            c.Name = "";
            c.Name = _canvas.UniqueName(c);
            _canvas.Document.Objects.Add(c);
            _canvas.Selection.Add(c);
        }
        MarkDirty();
        RefreshObjectList();
        OnSelectionChanged();
        _canvas.InvalidateVisual();
    }

    private void Reorder(bool toFront)
    {
        if (_canvas.Selection.Count == 0) return;
        PushUndo();
        var objs = _canvas.Document.Objects;
        // Collects the selection in document order, not selection order, so the moved objects keep
        // their stacking among themselves. List order is the z-order, with the first drawn at the
        // back.
        var picked = objs.Where(o => _canvas.Selection.Contains(o)).ToList();
        foreach (var o in picked) objs.Remove(o);
        // With objects A, B, C, D and B and D selected, front gives A, C, B, D and back gives B,
        // D, A, C.
        if (toFront) objs.AddRange(picked);
        else objs.InsertRange(0, picked);
        MarkDirty();
        RefreshObjectList();
        _canvas.InvalidateVisual();
    }

    private void Rotate(double delta)
    {
        if (_canvas.Selection.Count == 0) return;
        PushUndo();
        // Each object turns about its own stored angle; the modulo wraps a full turn, so 270 + 90
        // stores 0.
        foreach (var o in _canvas.Selection)
            o.Rotation = (o.Rotation + delta) % 360;
        MarkDirty();
        _canvas.InvalidateVisual();
        OnSelectionChanged();
    }

    private void Align(int mode)
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        PushUndo();
        var doc = _canvas.Document;
        switch (mode)
        {
            case 0:
            {
                // Left and top alignment snap every selected object to the smallest X or Y in the
                // selection.
                double v = sel.Min(o => o.X);
                foreach (var o in sel) o.X = v;
                break;
            }
            case 1:
            {
                double v = sel.Min(o => o.Y);
                foreach (var o in sel) o.Y = v;
                break;
            }
            case 2:
                // Centring uses the label, not the selection, rounded to 0.01 mm: a 20 mm wide
                // object on a 50 mm label gets X = 15.
                foreach (var o in sel) o.X = Math.Round((doc.LabelWidth - o.Width) / 2, 2);
                break;
            case 3:
                foreach (var o in sel) o.Y = Math.Round((doc.LabelHeight - o.Height) / 2, 2);
                break;
        }
        MarkDirty();
        _canvas.InvalidateVisual();
        OnSelectionChanged();
    }

    private void LabelSetup()
    {
        // The dialog edits the document in place. On OK the label is marked changed, its layout is
        // redone and the view refits to the new size.
        var dlg = new LabelSetupWindow(_canvas.Document) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            MarkDirty();
            _canvas.InvalidateLayout();
            ZoomToFit();
        }
    }

    private void ShowImportNotes()
    {
        var note = _canvas.Document.ImportNotes;
        // Only imported labels carry notes, so empty notes mean the label was opened or created
        // here.
        if (string.IsNullOrWhiteSpace(note))
        {
            MessageBox.Show(this, "This label was not imported.", "Import notes");
            return;
        }
        var w = new Window { Title = "Import notes", Width = 640, Height = 480, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        w.Content = new TextBox { Text = note, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(8),
            FontFamily = new FontFamily("Consolas") };
        w.Show();
    }

    private void ShowGuide()
    {
        var w = new Window { Title = "Quick guide", Width = 700, Height = 520, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Fixed guide text, shown in a modeless read-only window.
        const string text =
@"QUICK GUIDE

1. Label > Label and Page Setup (F4): pick a roll size or a sheet preset, or type your own size.
2. Pick a tool on the left and drag on the label to place Text, Barcode, Line, Box, Ellipse or Picture objects.
3. Edit the selected object on the right. The Data source section decides what prints:
   Fixed text, Database field, Serial number, Prompt (asked at export), Date/Time, or Composite with placeholders {Field} {SERIAL} {DATE:yyyy-MM-dd} {PROMPT:Name}.
4. Data > Data Source (F7): choose an ODBC DSN or connection string, a table or SQL query, then Test and preview. F5/F6 step through records on the design.
5. File > Export to PDF (Ctrl+P): one label per record and/or N copies, prompts are asked, serial counter advances.
6. File > Save (Ctrl+S) saves the label as a PDF. The PDF shows the label and also carries the design, so File > Open brings it back for editing.

File > Import Label File brings in an existing label file: its objects, texts, barcodes and database setup are converted on a best-effort basis. Check the layout after importing.

Shortcuts: arrows nudge (Shift = 5 mm), Ctrl+wheel zooms, Ctrl+D duplicates, Ctrl+R rotates 90 degrees, Delete removes.

Everything (config.json, labels\, logs\) is stored beside the program.";
        w.Content = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(8) };
        w.Show();
    }

    // ---------- View / selection ----------

    private void SetTool(DesignTool t)
    {
        _canvas.Tool = t;
        // Also un-checks the previous button when the canvas resets to Select after a placement.
        foreach (var (tool, btn) in _toolButtons) btn.IsChecked = tool == t;
        _status.Text = t == DesignTool.Select ? "Select tool" : $"{t} tool: drag on the label to place";
    }

    private void SetZoom(double z)
    {
        // Zoom is kept between 0.5 and 60 pixels per millimetre.
        _canvas.Zoom = Math.Clamp(z, 0.5, 60);
        _canvas.InvalidateLayout();
        // 96/25.4 pixels per millimetre is 100%, so a zoom of 6.0 shows as 159%.
        _status.Text = $"Zoom {(_canvas.Zoom * 25.4 / 96 * 100):0}%";
    }

    private void ZoomToFit()
    {
        // Deferred to Loaded priority so the scroller's viewport size is known; at startup it has
        // not been measured yet.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_canvas.Parent is not ScrollViewer sv) return;
            // Leaves 60 px of margin, with at least 100 px. For an 860 × 600 viewport and a 100 ×
            // 50 mm label: 800/100 = 8 and 540/50 = 10.8, so the zoom is 8.
            double vw = Math.Max(100, sv.ViewportWidth - 40 - 20);
            double vh = Math.Max(100, sv.ViewportHeight - 40 - 20);
            var d = _canvas.Document;
            SetZoom(Math.Min(vw / d.LabelWidth, vh / d.LabelHeight));
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnSelectionChanged()
    {
        var sel = _canvas.Selection;
        // The property panel edits only a single selected object and is cleared for none or
        // several.
        _props.SetTarget(sel.Count == 1 ? sel[0] : null);
        // The flag stops the list handler from rebuilding the canvas selection while the list is
        // matched to it.
        _syncingList = true;
        _objectList.SelectedItems.Clear();
        foreach (object item in _objectList.Items)
        {
            if (item is ListBoxItem li && li.Tag is LabelObject o && sel.Contains(o))
                _objectList.SelectedItems.Add(li);
        }
        _syncingList = false;
        // With nothing selected, the status text is left as it was.
        if (sel.Count == 1)
        {
            var o = sel[0];
            _status.Text = $"{o.Name}: {o.X:0.##}, {o.Y:0.##}  {o.Width:0.##} x {o.Height:0.##} mm";
        }
        else if (sel.Count > 1)
        {
            _status.Text = $"{sel.Count} objects selected";
        }
    }

    private void RefreshObjectList()
    {
        _syncingList = true;
        // The list is rebuilt from the document each time, in z-order, with the first entry at the
        // back.
        _objectList.Items.Clear();
        foreach (var o in _canvas.Document.Objects)
        {
            // The kind comes from the type name with "Object" removed, so BarcodeObject shows as
            // "[Barcode]".
            string kind = o.GetType().Name.Replace("Object", "");
            string extra = o switch
            {
                TextObject t => Describe(t.Data),
                BarcodeObject b => b.Symbology + " " + Describe(b.Data),
                _ => "",
            };
            var li = new ListBoxItem
            {
                Content = $"{o.Name}  [{kind}] {extra}",
                Tag = o,
                IsSelected = _canvas.Selection.Contains(o),
            };
            _objectList.Items.Add(li);
        }
        _syncingList = false;
    }

    /// <summary>
    /// Summarises a binding for the list: fixed text over 24 characters is cut to 24 and ends in
    /// "...", and fields show as {Name}.
    /// </summary>
    private static string Describe(DataBinding b) => b.Kind switch
    {
        BindingKind.Fixed => "\"" + (b.Value.Length > 24 ? b.Value[..24] + "..." : b.Value) + "\"",
        BindingKind.DatabaseField => "{" + b.FieldName + "}",
        BindingKind.Serial => "serial",
        BindingKind.Prompt => "prompt " + b.PromptName,
        BindingKind.DateTime => "date " + b.DateFormat,
        BindingKind.Composite => b.Value,
        _ => "",
    };

    /// <summary>
    /// Wraps a menu action for KeyBinding.
    /// </summary>
    private sealed class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _a;
        public RelayCommand(Action a) => _a = a;
        /// <summary>
        /// Always executable, so no change notification is ever raised and the event accessors do
        /// nothing.
        /// </summary>
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _a();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }
}

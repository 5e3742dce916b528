/*
 * Connects the main window's keyboard, pointer and file-dialog actions to MainWindowViewModel. Key
 * presses become view-model commands or layer nudges, and keys other than Ctrl combinations are
 * ignored while focus is inside an editing control. A pointer press on the preview starts a drag
 * that the move handler applies and the release handler ends, either moving or resizing one layer;
 * the three handlers share the drag fields. Saving, opening, loading a sample and closing the
 * window all go through ConfirmDiscardAsync first, and file and export failures are shown in
 * StatusText rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CardStudio.App.ViewModels;
using CardStudio.Core;
using CardStudio.Core.Models;
using CardStudio.Data;
using CardStudio.Export;
using CardStudio.Rendering;

namespace CardStudio.App.Views;

/// <summary>
/// The main window. Holds mostly UI wiring: the unsaved-changes guard and
/// the viewport drag-to-move. Keyboard shortcuts (Ctrl+S, arrow-key nudges,
/// Ctrl+Z…) live here rather than on the ViewModel.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Non-null only while a drag is in progress: set on a hit press, cleared on release, and the
    /// move handler does nothing while it is null.
    /// </summary>
    LayerBase? _dragLayer;
    /// <summary>
    /// Decided once at press time, so a whole drag either resizes or moves and never switches
    /// partway.
    /// </summary>
    bool _isResizing;
    /// <summary>
    /// Set only after the user has answered the unsaved-changes dialog, so the second Close call
    /// passes through OnClosing without asking again.
    /// </summary>
    bool _closeConfirmed;
    /// <summary>
    /// Press point and layer geometry at press time; each move recomputes from these plus the total
    /// offset instead of adding up per-event deltas, so rounding never builds up over a drag.
    /// </summary>
    Point _dragStartCardPt;
    float _origX, _origY, _origW, _origH;

    public MainWindow()
    {
        InitializeComponent();
        // Runs each time the DataContext changes to a view model: it subscribes to column changes,
        // builds the grid once straight away, and rebuilds the Templates menu.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.DatasetColumnsChanged += RebuildDataGridColumns;
                RebuildDataGridColumns();
                BuildTemplatesMenu(vm);
            }
        };
    }

    /// <summary>
    /// The cast throws if the DataContext is not a MainWindowViewModel, so members that use Vm rely
    /// on it being set.
    /// </summary>
    MainWindowViewModel Vm => (MainWindowViewModel)DataContext!;

    void BuildTemplatesMenu(MainWindowViewModel vm)
    {
        var flyout = new MenuFlyout();
        for (int i = 0; i < vm.SampleNames.Count; i++)
        {
            // Copies the loop variable so each click handler keeps its own sample index; capturing
            // i would give every item the final count.
            int index = i;
            var item = new MenuItem { Header = vm.SampleNames[i] };
            item.Click += async (_, _) =>
            {
                // Loads the sample only if the user saved or chose to discard any unsaved work.
                if (await ConfirmDiscardAsync()) Vm.LoadSample(index);
            };
            flyout.Items.Add(item);
        }
        TemplatesButton.Flyout = flyout;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Skips keys that a focused child has already handled, and skips all keys when there is no
        // view model.
        if (e.Handled || DataContext is not MainWindowViewModel vm) return;

        // Meta is accepted along with Control so the Cmd shortcuts also work on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                    e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool typing = IsEditingText(e.Source);

        // Ctrl/Cmd shortcuts work even while a text field is focused.
        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.S:
                    // Not awaited; SaveAsync turns save errors into status text itself.
                    _ = SaveAsync(saveAs: shift);
                    e.Handled = true;
                    break;
                case Key.O:
                    _ = OpenAsync();
                    e.Handled = true;
                    break;
                // Ctrl+Shift+Z and Ctrl+Y both redo; the guarded Z case is checked before plain Z,
                // so Shift decides between redo and undo.
                case Key.Z when shift:
                case Key.Y:
                    vm.RedoCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Z:
                    vm.UndoCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.D:
                    // Ctrl+D is left unhandled inside text fields, where the control itself may
                    // use it.
                    if (!typing)
                    {
                        vm.DuplicateSelectedLayerCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
            // Every Ctrl combination stops here, so Ctrl+arrow never nudges a layer.
            return;
        }

        if (typing) return;

        // Shift gives coarse steps: Shift+Left nudges by -10 in X, plain Left by -1.
        float step = shift ? 10f : 1f;
        switch (e.Key)
        {
            case Key.Left:  vm.NudgeSelectedLayer(-step, 0); e.Handled = true; break;
            case Key.Right: vm.NudgeSelectedLayer(step, 0);  e.Handled = true; break;
            case Key.Up:    vm.NudgeSelectedLayer(0, -step); e.Handled = true; break;
            case Key.Down:  vm.NudgeSelectedLayer(0, step);  e.Handled = true; break;
            case Key.Delete:
                vm.DeleteSelectedLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.PageUp:
                vm.PreviousCardCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.PageDown:
                vm.NextCardCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    static bool IsEditingText(object? source)
    {
        // Walks from the event source up through its visual parents; an editing control anywhere
        // in that chain counts, so arrow keys inside a grid cell or list keep their normal
        // behaviour.
        for (var v = source as Visual; v != null; v = v.GetVisualParent())
        {
            if (v is TextBox or DataGrid or ListBox or ComboBox or NumericUpDown
                or MenuItem or Popup)
                return true;
        }
        return false;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Lets the close go ahead when it is already confirmed, when another handler has cancelled
        // it, or when there is nothing unsaved.
        if (_closeConfirmed || e.Cancel || DataContext is not MainWindowViewModel vm || !vm.IsDirty)
            return;

        // The closing event cannot await a dialog, so the close is cancelled now and the question
        // is posted to the UI thread; if the user confirms, the window calls Close again with the
        // flag set.
        e.Cancel = true;
        Dispatcher.UIThread.Post(async () =>
        {
            if (await ConfirmDiscardAsync())
            {
                _closeConfirmed = true;
                Close();
            }
        });
    }

    /// <summary>
    /// Asks before throwing away unsaved work. Returns true if the caller
    /// should go ahead (saved first, or chose to discard).
    /// </summary>
    async System.Threading.Tasks.Task<bool> ConfirmDiscardAsync()
    {
        // A clean project needs no dialog.
        if (!Vm.IsDirty) return true;

        var dialog = new UnsavedChangesDialog(Vm.ProjectDisplayName);
        await dialog.ShowDialog(this);
        // Save returns whatever SaveAsync returns, so a cancelled picker or a failed save keeps
        // the work. Any other choice, including closing the dialog without choosing, returns
        // false.
        return dialog.Choice switch
        {
            UnsavedChoice.Save    => await SaveAsync(saveAs: false),
            UnsavedChoice.Discard => true,
            _                     => false
        };
    }

    async System.Threading.Tasks.Task<bool> SaveAsync(bool saveAs)
    {
        var path = Vm.CurrentFilePath;
        // A picker is shown for Save As, or when the project has never been saved and has no path.
        if (saveAs || string.IsNullOrEmpty(path))
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save CardStudio Project",
                DefaultExtension = "cardproj",
                SuggestedFileName = Vm.ProjectDisplayName + ".cardproj",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("CardStudio Project") { Patterns = new[] { "*.cardproj" } }
                }
            });
            // A cancelled picker counts as not saved, so a pending close or open is abandoned.
            if (file is null) return false;
            // LocalPath turns the picker's file URI into an operating-system path.
            path = file.Path.LocalPath;
        }

        try
        {
            // Exceptions become status text and a false result, so callers such as
            // ConfirmDiscardAsync stop instead of losing work.
            Vm.SaveProjectToPath(path!);
            return true;
        }
        catch (Exception ex)
        {
            Vm.StatusText = $"Couldn’t save the project: {ex.Message}";
            return false;
        }
    }

    async System.Threading.Tasks.Task OpenAsync()
    {
        // Unsaved work is resolved before the picker opens; cancelling here means no picker
        // appears.
        if (!await ConfirmDiscardAsync()) return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open CardStudio Project",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("CardStudio Project") { Patterns = new[] { "*.cardproj" } }
            }
        });
        // The list is empty when the user cancels the picker.
        if (files.Count > 0)
        {
            Guarded("open that project",
                () => Vm.LoadProjectFromPath(files[0].Path.LocalPath));
        }
    }

    /// <summary>
    /// Card data is dynamic, so spreadsheet or saved project columns are not
    /// fixed C# properties. Regenerate the grid's columns when that list
    /// changes.
    /// </summary>
    void RebuildDataGridColumns()
    {
        CardDataGrid.Columns.Clear();

        var columns = Vm.ActiveDataset.Columns;
        // With no declared columns, the keys of the first row are used, so keys found only in
        // later rows get no column.
        if (columns.Count == 0 && Vm.ActiveDataset.Rows.Count > 0)
            columns = Vm.ActiveDataset.Rows[0].Values.Keys.ToList();

        foreach (var col in columns)
        {
            // Matching is case-insensitive: "Effect" gets 380, "name" gets 170, "portrait_PATH"
            // gets 200, and any other column gets 100.
            int width = col.Equals("Effect", StringComparison.OrdinalIgnoreCase) ? 380
                      : col.Equals("Name", StringComparison.OrdinalIgnoreCase) ? 170
                      : col.EndsWith("_path", StringComparison.OrdinalIgnoreCase) ? 200
                      : 100;
            // The binding path "[col]" goes through the row's indexer, and TwoWay mode writes cell
            // edits back into the row's values.
            CardDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = col,
                Width = new DataGridLength(width),
                Binding = new Avalonia.Data.Binding($"[{col}]") { Mode = Avalonia.Data.BindingMode.TwoWay }
            });
        }
    }

    // ----- Viewport interaction -----

    /// <summary>
    /// Maps a point on the rendered preview back into card coordinates,
    /// accounting for however the preview Image is currently sized to fit
    /// the host panel.
    /// </summary>
    Point ToCardCoordinates(PointerEventArgs e)
    {
        var pos = e.GetPosition(PreviewImage);
        double controlW = PreviewImage.Bounds.Width;
        double controlH = PreviewImage.Bounds.Height;
        // Before layout the image has no size, and the default point (0,0) is returned so there is
        // no division by zero.
        if (controlW <= 0 || controlH <= 0) return default;

        double cardW = Vm.ActiveBlueprint.BleedWidthPx;
        double cardH = Vm.ActiveBlueprint.BleedHeightPx;
        // Each axis is scaled on its own. For example, a 750 px wide card shown in a 375 px wide
        // image maps pointer X 100 to card X 200.
        return new Point(pos.X * cardW / controlW, pos.Y * cardH / controlH);
    }

    void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(PreviewImage).Properties;
        if (!props.IsLeftButtonPressed) return;

        CanvasHost.Focus();
        var pt = ToCardCoordinates(e);
        // Layers are tried from highest ZIndex down, so the topmost visible, unlocked layer whose
        // bounds contain the point wins; the edges count as inside.
        LayerBase? hit = Vm.ActiveBlueprint.Layers
            .OrderByDescending(l => l.ZIndex)
            .FirstOrDefault(l => l.Visible && !l.IsLocked &&
                                  pt.X >= l.X && pt.X <= l.X + l.Width &&
                                  pt.Y >= l.Y && pt.Y <= l.Y + l.Height);

        if (hit is null)
        {
            // A click on empty card area clears the selection and starts no drag.
            Vm.SelectedLayer = null;
            return;
        }

        Vm.SelectedLayer = hit;
        // One snapshot at press time makes the whole drag a single undo step; it is pushed even if
        // the pointer never moves.
        Vm.PushUndoSnapshot();
        _dragLayer = hit;
        _dragStartCardPt = pt;
        _origX = hit.X;
        _origY = hit.Y;
        _origW = hit.Width;
        _origH = hit.Height;
        // The press resizes when it lands within 28 card pixels of the layer's bottom-right corner
        // on both axes. Because the hit test needs the point inside the layer, that zone is the
        // inner corner square; for X=100, W=200, a press at X 280 to 300 qualifies horizontally.
        _isResizing = Math.Abs(pt.X - (hit.X + hit.Width)) <= 28 && Math.Abs(pt.Y - (hit.Y + hit.Height)) <= 28;
        // Capturing the pointer keeps move and release events coming even when the pointer leaves
        // the image.
        e.Pointer.Capture(PreviewImage);
    }

    void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragLayer is null) return;

        var pt = ToCardCoordinates(e);
        // Total offset since the press, in card pixels.
        float dx = (float)(pt.X - _dragStartCardPt.X);
        float dy = (float)(pt.Y - _dragStartCardPt.Y);

        if (_isResizing)
        {
            // Width and height are rounded to whole pixels and never go below 20.
            _dragLayer.Width = MathF.Max(20, MathF.Round(_origW + dx));
            _dragLayer.Height = MathF.Max(20, MathF.Round(_origH + dy));
        }
        else
        {
            float newX = MathF.Round(_origX + dx);
            float newY = MathF.Round(_origY + dy);

            float cardCenterX = Vm.ActiveBlueprint.BleedWidthPx / 2f;
            float cardCenterY = Vm.ActiveBlueprint.BleedHeightPx / 2f;
            float layerCenterX = newX + _dragLayer.Width / 2f;
            float layerCenterY = newY + _dragLayer.Height / 2f;

            // Snaps to the card's centre line when the layer centre is within 8 px of it. For
            // example, with a 750 px card (centre 375) and a 200 px layer, newX 280 gives centre
            // 380, which snaps newX to 275.
            if (MathF.Abs(layerCenterX - cardCenterX) <= 8) newX = cardCenterX - _dragLayer.Width / 2f;
            if (MathF.Abs(layerCenterY - cardCenterY) <= 8) newY = cardCenterY - _dragLayer.Height / 2f;

            _dragLayer.X = newX;
            _dragLayer.Y = newY;
        }

        // The inspector fields and the preview are refreshed on every move event, not only on
        // release.
        Vm.SyncInspectorGeometry();
        Vm.RefreshPreview();
    }

    void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragLayer is null) return;
        // Ending the drag pushes no further undo snapshot; the one taken at press time covers the
        // whole change.
        _dragLayer = null;
        e.Pointer.Capture(null);
    }

    // ----- Layers panel / rule detail handlers -----

    void OnLayerFlagClick(object? sender, RoutedEventArgs e) => Vm.OnLayerFlagsChanged();

    /// <summary>
    /// Snapshot taken before a cell edit starts, so the edit can be undone.
    /// </summary>
    void OnGridBeginningEdit(object? sender, DataGridBeginningEditEventArgs e) => Vm.PushUndoSnapshot();

    void OnRemoveRuleClick(object? sender, RoutedEventArgs e)
    {
        // The rule comes from the clicked button's Tag; other senders are ignored.
        if (sender is Button { Tag: StyleRule rule })
            Vm.RemoveRuleCommand.Execute(rule);
    }

    async void OnImportIconClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Custom Icon (SVG or PNG)",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.svg", "*.png" } }
            }
        });
        // Each file is imported on its own, so one failing file does not stop the others; each
        // failure overwrites the status text.
        foreach (var file in files)
        {
            Guarded("import that icon", () => Vm.ImportCustomIcon(file.Path.LocalPath));
        }
    }

    // ----- Footer actions -----

    async void OnSaveProjectClick(object? sender, RoutedEventArgs e) => await SaveAsync(false);
    async void OnSaveProjectAsClick(object? sender, RoutedEventArgs e) => await SaveAsync(true);
    async void OnOpenProjectClick(object? sender, RoutedEventArgs e) => await OpenAsync();

    async void OnImportSpreadsheetClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Link CSV or Excel Spreadsheet",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Spreadsheets") { Patterns = new[] { "*.csv", "*.xlsx" } }
            }
        });
        if (files.Count > 0)
        {
            Guarded("import that spreadsheet", () => Vm.ImportSpreadsheet(files[0].Path.LocalPath));
        }
    }

    async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        // No file type filter is set; the default extension only applies when the user types a
        // name without one.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Deck CSV",
            DefaultExtension = "csv",
            SuggestedFileName = "deck.csv"
        });
        if (file is null) return;

        Guarded("export the CSV", () => Vm.ExportCsvToPath(file.Path.LocalPath));
    }

    async void OnActivateLicenseClick(object? sender, RoutedEventArgs e)
    {
        // The license dialog opens only when activation is allowed, and it is bound to this same
        // view model.
        if (Vm.CanActivateLicense)
            await new LicenseWindow { DataContext = Vm }.ShowDialog(this);
    }

    /// <summary>
    /// Every export button goes through the same folder picker and error handling, differing only
    /// in the target.
    /// </summary>
    async void OnExportPodClick(object? sender, RoutedEventArgs e)
        => await PickFolderAndExportAsync(ExportTarget.PrintOnDemand);

    async void OnExportPdfClick(object? sender, RoutedEventArgs e)
        => await PickFolderAndExportAsync(ExportTarget.PrintPdf);

    async void OnExportTtsClick(object? sender, RoutedEventArgs e)
        => await PickFolderAndExportAsync(ExportTarget.TabletopSimulator);

    async void OnExportFoundryClick(object? sender, RoutedEventArgs e)
        => await PickFolderAndExportAsync(ExportTarget.FoundryVtt);

    async void OnExportEngineClick(object? sender, RoutedEventArgs e)
        => await PickFolderAndExportAsync(ExportTarget.Engine);
    void OnProofCardClick(object? sender, RoutedEventArgs e)
    {
        // The proof card comes from the clicked button's Tag; other senders are ignored.
        if (sender is Button { Tag: DeckProofCard card })
            Vm.SelectProofCard(card);
    }
    async System.Threading.Tasks.Task PickFolderAndExportAsync(ExportTarget target)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder for the exported files",
            AllowMultiple = false
        });
        if (folders.Count == 0) return;

        // The export is awaited inside the try, so faults raised after its first await are caught
        // too, which Guarded's synchronous wrapper could not do.
        try { await Vm.RunExportAsync(target, folders[0].Path.LocalPath); }
        catch (Exception ex) { Vm.StatusText = $"Couldn’t finish the export: {ex.Message}"; }
    }

    /// <summary>
    /// Runs a synchronous action and shows any exception as "Couldn’t {what}: message", for example
    /// "Couldn’t open that project: …".
    /// </summary>
    void Guarded(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { Vm.StatusText = $"Couldn’t {what}: {ex.Message}"; }
    }
}

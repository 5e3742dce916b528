/*
 * Code-behind for the main editor window, which turns keyboard shortcuts, pointer drags on the
 * card preview, file drops, clipboard pastes and file pickers into calls on the
 * MainWindowViewModel held in DataContext. A press on the preview records which layer is being
 * dragged along with its starting geometry in the drag fields; each move then recomputes position
 * or size from that snapshot, and release clears it. Actions that could lose work (open, quick
 * start, loading a sample, dropping a project, closing) first await ConfirmDiscardAsync. That
 * method may in turn call SaveAsync, and a false result from either one stops the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CardStudio.App.ViewModels;
using CardStudio.Core.Models;
using CardStudio.Core.Text;

namespace CardStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The layer under an active drag; it is non-null only between a left-button press on a hit
    /// layer and the matching release.
    /// </summary>
    private LayerBase? _dragLayer;
    /// <summary>
    /// Chosen once on press: true means the drag resizes from the bottom-right grip, false means it
    /// moves the layer.
    /// </summary>
    private bool _isResizing;
    /// <summary>
    /// Set only after the user confirms discarding or saving, so the second Close call passes
    /// through OnClosing without prompting again.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// The press point in card coordinates; move deltas are measured from here rather than from the
    /// previous move event.
    /// </summary>
    private Point _dragStartCardPt;
    /// <summary>
    /// The layer's geometry at press time. Adding each new delta to these keeps rounding from
    /// building up over many mouse moves.
    /// </summary>
    private float _origX, _origY, _origW, _origH;

    public MainWindow()
    {
        InitializeComponent();

        // Drag-and-drop handlers are registered at the window level, so a file can be dropped
        // anywhere on it.
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);

        // Each time a MainWindowViewModel becomes the DataContext, the grid columns are rebuilt
        // now and again whenever the dataset's columns change, and the templates menu is built
        // from that model's sample names.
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

    private MainWindowViewModel Vm => (MainWindowViewModel)DataContext!;

    private void BuildTemplatesMenu(MainWindowViewModel vm)
    {
        // The flyout is rebuilt from scratch: a bold Quick start entry and a separator come first,
        // then one item per sample name in list order.
        var flyout = new MenuFlyout();

        var quickStart = new MenuItem { Header = "Quick start…", FontWeight = Avalonia.Media.FontWeight.SemiBold };
        quickStart.Click += async (_, _) => await ShowQuickStartAsync();
        flyout.Items.Add(quickStart);
        flyout.Items.Add(new Separator());

        for (var i = 0; i < vm.SampleNames.Count; i++)
        {
            // The loop variable is copied so each click handler captures its own index; capturing
            // i itself would leave every handler seeing the final count.
            var index = i;
            var item = new MenuItem { Header = vm.SampleNames[i] };
            item.Click += async (_, _) =>
            {
                if (await ConfirmDiscardAsync()) Vm.LoadSample(index);
            };

            flyout.Items.Add(item);
        }

        TemplatesButton.Flyout = flyout;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys that a child control has already handled are left alone, as is all input when no
        // view model is attached yet.
        if (e.Handled || DataContext is not MainWindowViewModel) return;

        // Meta counts as Control, so Cmd works like Ctrl on macOS.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Computed once here because several shortcuts and the whole non-Ctrl block depend on
        // whether focus sits inside an editing control.
        var inEditor = IsEditingText(e.Source);

        if (ctrl)
        {
            switch (e.Key)
            {
                // The Shift case must come before plain Z; it falls through to Y, so both
                // Ctrl+Shift+Z and Ctrl+Y redo.
                case Key.Z when shift:
                case Key.Y:
                    Vm.RedoCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.Z:
                    Vm.UndoCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.O:
                    // Open and save run without being awaited so the key handler can return at
                    // once; their results are discarded.
                    _ = OpenAsync();
                    e.Handled = true;
                    return;
                case Key.S:
                    _ = SaveAsync(shift);
                    e.Handled = true;
                    return;
                // Ctrl+D is held back inside editors, while Ctrl+V is held back only inside a
                // TextBox, so pasting over the grid or a list still pastes cards.
                case Key.D when !inEditor:
                    Vm.DuplicateSelectedLayerCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.V when !IsInTextBox(e.Source):
                    _ = PasteCardsAsync();
                    e.Handled = true;
                    return;
            }
            // Any other Ctrl combination ends here, so Ctrl plus an arrow or Delete never nudges
            // or deletes a layer.
            return;
        }

        if (inEditor) return;
        // The nudge distance is in card pixels: Shift+Left moves the selected layer by −10, and
        // Left alone by −1.
        var step = shift ? 10f : 1f;

        switch (e.Key)
        {
            case Key.Delete:
                Vm.DeleteSelectedLayerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
                Vm.NudgeSelectedLayer(-step, 0);
                e.Handled = true;
                break;
            case Key.Right:
                Vm.NudgeSelectedLayer(step, 0);
                e.Handled = true;
                break;
            case Key.Up:
                Vm.NudgeSelectedLayer(0, -step);
                e.Handled = true;
                break;
            case Key.Down:
                Vm.NudgeSelectedLayer(0, step);
                e.Handled = true;
                break;
            case Key.PageDown:
                Vm.NextCardCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.PageUp:
                Vm.PreviousCardCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private static bool IsInTextBox(object? source)
    {
        // Walks up from the event source through its visual parents; a TextBox anywhere in that
        // chain counts.
        for (var v = source as Visual; v != null; v = v.GetVisualParent())
            if (v is TextBox) return true;
        return false;
    }

    /// <summary>
    /// Launch the guided setup, after offering to save any unsaved changes.
    /// </summary>
    public async Task ShowQuickStartAsync()
    {
        // Unsaved work is resolved first; if the user cancels, the wizard never opens. Its result
        // is applied only when the wizard reports Confirmed.
        if (!await ConfirmDiscardAsync()) return;
        var wizard = new QuickStartWindow();
        await wizard.ShowDialog(this);
        if (wizard.Confirmed) Vm.QuickStart(wizard.TemplateIndex, wizard.Preset, wizard.CardList);
    }

    private async Task PasteCardsAsync()
    {
        // With no clipboard available, text is null and the view model is asked to read nothing. A
        // null mapping back from it means there is nothing usable to paste.
        var text = Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null;
        var mapping = Vm.ReadPastedCards(text);
        if (mapping is null)
        {
            Vm.StatusText = "Nothing to paste. Copy some rows in Excel or Google Sheets (or a list of card names) first.";
            return;
        }

        var replace = false;
        // An empty deck takes the paste directly. Otherwise the user chooses, with counts worded
        // for singular and plural, such as "1 card" or "3 cards".
        if (Vm.Rows.Count > 0)
        {
            var pasted = mapping.Rows.Count == 1 ? "1 card" : $"{mapping.Rows.Count} cards";
            var existing = Vm.Rows.Count == 1 ? "the 1 card" : $"the {Vm.Rows.Count} cards";
            var dialog = new ChoiceDialog(
                "Paste " + pasted,
                "Add them after " + existing + " already in the deck, or replace those cards? Either way, Ctrl+Z undoes it.",
                new[] { "Add to the deck", "Replace " + existing, "Cancel" },
                true);
            await dialog.ShowDialog(this);
            // A negative Choice ends without pasting; Choice 1, the second button, replaces the
            // existing rows.
            if (dialog.Choice < 0) return;
            replace = dialog.Choice == 1;
        }

        Vm.ApplyPastedCards(mapping, replace);
    }

    // --- Drag-and-drop files onto the window ----------------------------------------------------------

    private static List<string> LocalPaths(DragEventArgs e)
    {
        // A drop with no file list gives an empty list, and items that have no local file path
        // (for example non-local storage items) are skipped.
        var items = e.DataTransfer.TryGetFiles();
        return (items ?? Array.Empty<IStorageItem>())
            .Select(item => item.TryGetLocalPath())
            .Where(path => !string.IsNullOrEmpty(path))
            .Select(path => path!)
            .ToList();
    }

    /// <summary>
    /// Entering is handled exactly like hovering, so the overlay and the copy cursor show up
    /// immediately.
    /// </summary>
    private void OnDragEnter(object? sender, DragEventArgs e) => OnDragOver(sender, e);

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only drags that carry files are accepted and show the overlay; anything else gets
        // DragDropEffects.None.
        var hasFiles = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.IsVisible = hasFiles;
        e.Handled = true;
    }

    private void OnDragLeave(object? sender, DragEventArgs e) => DropOverlay.IsVisible = false;

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // The overlay is hidden before any await, so it doesn't stay on screen while a
        // confirmation dialog is open.
        DropOverlay.IsVisible = false;
        e.Handled = true;
        var paths = LocalPaths(e);
        if (paths.Count == 0) return;

        try
        {
            // A project file replaces the open one (confirm first); a single spreadsheet becomes this
            // project's dataset. Anything else is treated as card art (files and/or folders).
            if (paths.Count == 1 && File.Exists(paths[0]))
            {
                // The extension comparison is case-insensitive, so a file named DECK.CARDPROJ also
                // opens as a project.
                var ext = Path.GetExtension(paths[0]).ToLowerInvariant();
                if (ext == ".cardproj")
                {
                    if (await ConfirmDiscardAsync()) Guarded("open that project", () => Vm.LoadProjectFromPath(paths[0]));
                    return;
                }
                if (ext is ".csv" or ".xlsx") { Guarded("use that spreadsheet", () => Vm.ImportSpreadsheet(paths[0])); return; }
            }

            // Both folders and files are passed along to gather image files. A single folder that
            // holds one picture still goes to the matching branch below, because the condition
            // also requires the one path to be a file.
            var images = MainWindowViewModel.CollectImageFiles(paths);
            if (images.Count == 1 && paths.Count == 1 && File.Exists(paths[0]))
            {
                // A single picture. Attach it to a row already linked to that filename; otherwise it's
                // the deck's shared blank art.
                if (Vm.MatchArt(images) == 0) Vm.SetCardArt(images[0]);
            }
            else
            {
                // A whole folder (or several images): match every filename against the dataset.
                Vm.MatchArt(images);
            }
        }
        catch (Exception ex)
        {
            // This handler is async void, so this catch keeps an exception from the synchronous
            // steps from escaping the event and shows it in the status bar instead.
            Vm.StatusText = "Couldn’t use what was dropped: " + ex.Message;
        }
    }

    private async void OnPasteCardsClick(object? sender, RoutedEventArgs e) => await PasteCardsAsync();

    /// <summary>Add a whole folder's worth of card art in one go.</summary>
    private async void OnAddArtClick(object? sender, RoutedEventArgs e)
    {
        // Only one folder can be picked; its images are gathered and matched against the dataset
        // in a single pass.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick the folder with your card pictures",
            AllowMultiple = false,
        });
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        // An empty result or a folder without a local path is treated as a cancel.
        if (string.IsNullOrEmpty(path)) return; // cancelled
        Guarded("add that art", () => Vm.MatchArt(MainWindowViewModel.CollectImageFiles(new[] { path })));
    }

    /// <summary>Whether keyboard input in this subtree belongs to a text editor (so Ctrl+Z/nudge keys
    /// must not hijack it).</summary>
    private static bool IsEditingText(object? source)
    {
        // A wider test than IsInTextBox: grids, lists, combo boxes, numeric fields, menus and
        // popups all keep their own arrow, Delete and Ctrl+D keys.
        for (var v = source as Visual; v != null; v = v.GetVisualParent())
            if (v is TextBox or DataGrid or ListBox or ComboBox or NumericUpDown or MenuItem or Avalonia.Controls.Primitives.Popup) return true;
        return false;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // No prompt appears when closing is already confirmed, when another handler has already
        // cancelled it, or when nothing is unsaved.
        if (_closeConfirmed || e.Cancel || DataContext is not MainWindowViewModel { IsDirty: true })
            return;

        // Closing can't wait on a dialog, so it is cancelled now and the confirmation is posted to
        // the UI thread. Close is called again only if the user chooses to save or discard.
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

    private async Task<bool> ConfirmDiscardAsync()
    {
        // A clean project needs no dialog and always allows the action to go ahead.
        if (!Vm.IsDirty) return true;

        var dialog = new UnsavedChangesDialog(Vm.ProjectDisplayName);
        await dialog.ShowDialog(this);
        // Save counts as confirmed only if the save really succeeds, so a cancelled picker or a
        // failed write stops the action; closing the dialog any other way also stops it.
        return dialog.Choice switch
        {
            UnsavedChoice.Save => await SaveAsync(false),
            UnsavedChoice.Discard => true,
            _ => false,
        };
    }

    private async Task<bool> SaveAsync(bool saveAs)
    {
        var path = Vm.CurrentFilePath;
        // The stored path is reused unless Save As was asked for or the project has never been
        // saved; Ctrl+Shift+S comes here with saveAs set.
        if (saveAs || string.IsNullOrEmpty(path))
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save CardStudio Project",
                DefaultExtension = "cardproj",
                SuggestedFileName = Vm.ProjectDisplayName + ".cardproj",
                FileTypeChoices = new[] { new FilePickerFileType("CardStudio Project") { Patterns = new[] { "*.cardproj" } } },
            });
            if (file is null) return false; // user cancelled
            path = file.Path.LocalPath;
        }

        try
        {
            Vm.SaveProjectToPath(path);
            return true;
        }
        catch (Exception ex)
        {
            // A failed save is reported in the status bar and returns false, so
            // ConfirmDiscardAsync does not go on to discard the work.
            Vm.StatusText = "Couldn’t save the project: " + ex.Message;
            return false;
        }
    }

    private async Task OpenAsync()
    {
        // The discard check runs before the picker, so a cancelled check never shows a file
        // dialog.
        if (!await ConfirmDiscardAsync()) return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open CardStudio Project",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("CardStudio Project") { Patterns = new[] { "*.cardproj" } } },
        });
        if (files.Count > 0) Guarded("open that project", () => Vm.LoadProjectFromPath(files[0].Path.LocalPath));
    }

    private void RebuildDataGridColumns()
    {
        // Columns are cleared and rebuilt in full every time, so their order follows the dataset's
        // column list.
        CardDataGrid.Columns.Clear();
        var cols = Vm.ActiveDataset.Columns;
        // With no declared columns, the first row's keys are used instead; with no rows either,
        // the grid is left with no columns.
        if (cols.Count == 0 && Vm.ActiveDataset.Rows.Count > 0)
            cols = Vm.ActiveDataset.Rows[0].Values.Keys.ToList();

        foreach (var col in cols)
        {
            // Matching is case-insensitive: "effect" gets 380, "name" 170, anything ending in
            // "_path" 200, and every other column 100.
            int width = col.Equals("Effect", StringComparison.OrdinalIgnoreCase) ? 380
                : col.Equals("Name", StringComparison.OrdinalIgnoreCase) ? 170
                // Art-path columns hold file paths; 200 shows the whole filename without sprawling.
                : col.EndsWith("_path", StringComparison.OrdinalIgnoreCase) ? 200
                : 100;

            CardDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = col,
                Width = new DataGridLength(width),
                Binding = new Avalonia.Data.Binding($"[{col}]")
                {
                    Mode = Avalonia.Data.BindingMode.TwoWay
                }
            });
        }
    }

    private Point ToCardCoordinates(PointerEventArgs e)
    {
        // Scales a position on the preview control into card pixels that include bleed. For
        // example, a 375-wide preview of a 750-wide card maps X=100 to 200.
        var pos = e.GetPosition(PreviewImage);
        var w = PreviewImage.Bounds.Width;
        var h = PreviewImage.Bounds.Height;
        // Before layout the preview has no size; returning the origin avoids dividing by zero.
        if (w <= 0 || h <= 0) return new Point(0, 0);

        var bleedW = Vm.ActiveBlueprint.BleedWidthPx;
        var bleedH = Vm.ActiveBlueprint.BleedHeightPx;

        return new Point(pos.X * bleedW / w, pos.Y * bleedH / h);
    }

    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var curr = e.GetCurrentPoint(PreviewImage);
        if (!curr.Properties.IsLeftButtonPressed) return;

        // Focus the canvas so keyboard shortcuts (arrows, Delete, Ctrl+Z) work after any click.
        CanvasHost.Focus();

        var pt = ToCardCoordinates(e);
        var layers = Vm.ActiveBlueprint.Layers;
        // Hit testing tries the highest ZIndex first and skips hidden or locked layers. Edges are
        // inclusive, so a click exactly on a layer's border selects it.
        var hit = layers
            .OrderByDescending(l => l.ZIndex)
            .FirstOrDefault(l => l.Visible && !l.IsLocked && pt.X >= l.X && pt.X <= l.X + l.Width && pt.Y >= l.Y && pt.Y <= l.Y + l.Height);

        if (hit is null)
        {
            // A click on empty card space clears the selection and starts no drag.
            Vm.SelectedLayer = null;
            return;
        }

        Vm.SelectedLayer = hit;
        // Snapshot once, here, before the drag begins (kept out of RefreshPreview, which fires
        // on every mouse-move and must stay cheap).
        Vm.PushUndoSnapshot();

        _dragLayer = hit;
        _dragStartCardPt = pt;
        _origX = hit.X;
        _origY = hit.Y;
        _origW = hit.Width;
        _origH = hit.Height;

        // Bottom-right corner grip -> resize; otherwise move.
        _isResizing = Math.Abs(pt.X - (hit.X + hit.Width)) <= 28
                      && Math.Abs(pt.Y - (hit.Y + hit.Height)) <= 28;

        // Capturing the pointer keeps move and release events coming to the preview even after the
        // cursor leaves it.
        e.Pointer.Capture(PreviewImage);
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragLayer is null) return;

        var pt = ToCardCoordinates(e);
        // Deltas are measured against the press point rather than the last move, so the layer
        // follows the cursor exactly.
        var dx = (float)(pt.X - _dragStartCardPt.X);
        var dy = (float)(pt.Y - _dragStartCardPt.Y);

        if (_isResizing)
        {
            // Sizes are rounded to whole pixels and never go below 20 on either axis.
            _dragLayer.Width = Math.Max(20f, MathF.Round(_origW + dx));
            _dragLayer.Height = Math.Max(20f, MathF.Round(_origH + dy));
        }
        else
        {
            var newX = MathF.Round(_origX + dx);
            var newY = MathF.Round(_origY + dy);

            // Snap the layer's centre onto the card's centre lines.
            var centerX = Vm.ActiveBlueprint.BleedWidthPx / 2f;
            var centerY = Vm.ActiveBlueprint.BleedHeightPx / 2f;
            const float threshold = 8f;

            // Each axis snaps on its own when the layer's centre is within 8 pixels of the card's
            // centre. On a 750-wide card (centre 375), a 200-wide layer at X=280 has its centre at
            // 380 and snaps to X=275.
            if (Math.Abs(newX + _dragLayer.Width / 2f - centerX) <= threshold)
                newX = centerX - _dragLayer.Width / 2f;
            if (Math.Abs(newY + _dragLayer.Height / 2f - centerY) <= threshold)
                newY = centerY - _dragLayer.Height / 2f;

            _dragLayer.X = newX;
            _dragLayer.Y = newY;
        }

        // The inspector fields are updated before the preview is redrawn, so both show the same
        // geometry while the drag goes on.
        Vm.SyncInspectorGeometry();
        Vm.RefreshPreview();
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragLayer is null) return;

        // Only the drag layer is cleared; _isResizing keeps its value until the next press sets it
        // again.
        _dragLayer = null;
        e.Pointer.Capture(null);
    }

    private void OnLayerFlagClick(object? sender, RoutedEventArgs e) => Vm.OnLayerFlagsChanged();

    // Snapshot the deck before a grid edit commits, so Ctrl+Z reverts it like any other edit.
    private void OnGridBeginningEdit(object? sender, DataGridBeginningEditEventArgs e) => Vm.PushUndoSnapshot();

    private void OnRemoveRuleClick(object? sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a StyleRule removes anything; other senders are ignored.
        if (sender is Button { Tag: StyleRule rule }) Vm.RemoveRuleCommand.Execute(rule);
    }

    private async void OnImportIconClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Custom Icon (SVG or PNG)",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Images") { Patterns = new[] { "*.svg", "*.png" } } },
        });
        // Several files can be selected, and each one is imported through its own Guarded call.
        foreach (var file in files)
            Guarded("import that icon", () => Vm.ImportCustomIcon(file.Path.LocalPath));
    }

    private async void OnSaveProjectClick(object? sender, RoutedEventArgs e) => await SaveAsync(false);
    private async void OnSaveProjectAsClick(object? sender, RoutedEventArgs e) => await SaveAsync(true);
    private async void OnOpenProjectClick(object? sender, RoutedEventArgs e) => await OpenAsync();

    private async void OnImportSpreadsheetClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Link CSV or Excel Spreadsheet",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Spreadsheets") { Patterns = new[] { "*.csv", "*.xlsx" } } },
        });
        // The chosen file is imported through the same view-model method that a dropped
        // spreadsheet uses.
        if (files.Count > 0) Guarded("import that spreadsheet", () => Vm.ImportSpreadsheet(files[0].Path.LocalPath));
    }
}

/*
 * Main window view model: holds the project, the active layout and dataset, the selected card and
 * layer, and the observable collections the views bind to. Edits follow a common sequence:
 * PushUndoSnapshot, a model change, a Sync* rebuild of the bound collections, then RefreshPreview.
 * Loading a saved project, a sample or a quick-start template goes through LoadProjectModel, which
 * clears undo history and raises _suppressDirty so the rebuild doesn't mark the deck dirty. Adding
 * or deleting cards, pasting tables, dropping art and watched-spreadsheet reloads all change
 * ActiveDataset.Rows and then rebuild Rows or renumber RowIndex. Text-fit checks run on a 400 ms
 * debounce that feeds the problem count, and the generated change hooks at the end tie Inspector
 * fields, preset and selection changes to these operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CardStudio.AI;
using CardStudio.Core.Deck;
using CardStudio.Core.Licensing;
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using CardStudio.Data;
using CardStudio.Export;
using CardStudio.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace CardStudio.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The renderer, repository, exporter and file watcher live as long as the view model; Dispose
    /// releases the watcher and the renderer.
    /// </summary>
    private readonly CardRenderer _renderer = new();
    private readonly ProjectRepository _repo = new();
    private readonly DeckExporter _exporter = new();
    private readonly LiveFileWatcher _watcher = new();
    // Undo is snapshot-based (copy the whole layout + dataset) rather than a reversible-op log —
    // see PushUndoSnapshot. The stack lives in MainWindowViewModel.Snapshot.cs.

    private int _suppressDirty;

    // A snapshot is only pushed when a fresh run of Inspector edits starts (another layer, or a
    // pause of more than 1.5 seconds), so a slider drag or a burst of retyping one field still
    // undoes in a single step rather than one per pixel or per keystroke.
    private bool _loadingInspector;
    /// <summary>
    /// Starting at MinValue, and with no layer recorded, the first Inspector edit always starts a
    /// new undo step.
    /// </summary>
    private DateTime _lastInspectorUndo = DateTime.MinValue;
    private string? _lastInspectorUndoLayer;
    /// <summary>
    /// Set while SelectedPreset is assigned to match a layout or a restored snapshot, so
    /// OnSelectedPresetChanged doesn't rescale the layout.
    /// </summary>
    private bool _syncingPreset;

    /// <summary>
    /// Created on first use by ScheduleFitCheck and reused afterwards.
    /// </summary>
    private DispatcherTimer? _fitTimer;
    // Text-fit problems per row id, refreshed by CheckTextFit.
    private readonly Dictionary<string, IReadOnlyList<CardRenderer.TextProblem>> _fitProblems = [];
    /// <summary>
    /// Problems for the selected row, filled by RefreshPreview and read by CurrentCardHasProblem
    /// and CurrentCardProblemText.
    /// </summary>
    private IReadOnlyList<CardRenderer.TextProblem> _currentCardProblems = [];

    /// <summary>Fires after the dataset's columns have been re-read (row sync, project load, undo/redo).</summary>
    public event Action? DatasetColumnsChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppTitle), nameof(ProjectDisplayName))]
    private CardProject _project;

    /// <summary>
    /// Drives the dot in the window title and the save-state text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppTitle), nameof(SaveStateText))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppTitle), nameof(ProjectDisplayName), nameof(SaveStateText))]
    private string? _currentFilePath;

    [ObservableProperty]
    private bool _isExporting;
    [ObservableProperty]
    private double _exportProgress;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportFolder))]
    private string? _lastExportFolder;

    /// <summary>
    /// Non-null from the constructor onward; a change runs OnActiveBlueprintChanged, which resyncs
    /// the preset, the layers and the preview.
    /// </summary>
    [ObservableProperty]
    private Blueprint _activeBlueprint;
    [ObservableProperty]
    private Dataset _activeDataset;
    [ObservableProperty]
    private EditableCardRow? _selectedRow;

    [ObservableProperty]
    private Bitmap? _previewBitmap;
    [ObservableProperty]
    private bool _showPrintGuides = true;

    /// <summary>Flips the single-card preview for a proof grid of every card at once.</summary>
    [ObservableProperty]
    private bool _isDeckGridMode;

    [ObservableProperty]
    private double _canvasZoom = 1.0;

    /// <summary>
    /// Read by the trial-mode properties. After construction, only TryActivateLicense turns it on.
    /// </summary>
    private readonly LicenseValidator _license;
    private bool _isLicensed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblemCards), nameof(ProblemSummaryText))]
    private int _problemCardCount;
    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private PrintPreset _selectedPreset = PrintPreset.MpcPoker300;
    [ObservableProperty]
    private LayerBase? _selectedLayer;
    [ObservableProperty]
    private int _selectedSampleIndex;

    [ObservableProperty]
    private string _inspectorName = string.Empty;
    /// <summary>
    /// The numeric fields are nullable, so a cleared number box passes null, which
    /// ApplyInspectorToLayer maps to a fallback.
    /// </summary>
    [ObservableProperty]
    private decimal? _inspectorX = 0m;
    [ObservableProperty]
    private decimal? _inspectorY = 0m;
    [ObservableProperty]
    private decimal? _inspectorWidth = 0m;
    [ObservableProperty]
    private decimal? _inspectorHeight = 0m;
    [ObservableProperty]
    private decimal? _inspectorRotation = 0m;
    [ObservableProperty]
    private decimal? _inspectorOpacityPercent = 100m;
    [ObservableProperty]
    private bool _inspectorBold;
    /// <summary>Index into Left/Center/Right — see <see cref="HorizontalAlign"/>.</summary>
    [ObservableProperty]
    private int _inspectorAlignIndex;
    [ObservableProperty]
    private bool _inspectorShowPlaceholder = true;
    [ObservableProperty]
    private string? _inspectorFrameStyle;
    [ObservableProperty]
    private string? _inspectorIconTag;
    /// <summary>Text layers bind this to TextTemplate, repeating-icon layers to CountTemplate.</summary>
    [ObservableProperty]
    private string _inspectorTextTemplate = string.Empty;
    [ObservableProperty]
    private decimal? _inspectorFontSize = 34m;
    /// <summary>A #RRGGBB hex — one field reused for fill/tint/text color depending on the layer kind.</summary>
    [ObservableProperty]
    private string _inspectorColorHex = "#FFFFFF";
    /// <summary>An image layer's SourceTemplate, or a QR layer's ValueTemplate.</summary>
    [ObservableProperty]
    private string _inspectorSourceTemplate = string.Empty;
    /// <summary>Empty string or a #RRGGBB hex — text layers only. Empty hides the outline.</summary>
    [ObservableProperty]
    private string _inspectorOutlineHex = string.Empty;
    /// <summary>A column name that drives FillHex (shapes) or TintHex (everything else).</summary>
    [ObservableProperty]
    private string _inspectorBindColorColumn = string.Empty;

    /// <summary>
    /// Defaults pre-filled in the new-rule form.
    /// </summary>
    [ObservableProperty]
    private string _newRuleColumn = "Rarity";
    [ObservableProperty]
    private string _newRuleValue = "Legendary";
    [ObservableProperty]
    private string _newRuleTintHex = "#FFD700";

    public bool HasExportFolder => !string.IsNullOrEmpty(LastExportFolder);

    /// <summary>
    /// Unsaved changes take priority, then a deck that was never saved, then the saved state.
    /// </summary>
    public string SaveStateText => IsDirty
        ? "Unsaved changes"
        : string.IsNullOrEmpty(CurrentFilePath) ? "New deck · not saved yet" : "All changes saved";

    /// <summary>
    /// Uses the project's own name until the deck has a file path, then the file name without its
    /// extension.
    /// </summary>
    public string ProjectDisplayName => string.IsNullOrEmpty(CurrentFilePath)
        ? Project.Name
        : Path.GetFileNameWithoutExtension(CurrentFilePath);

    /// <summary>Marks unsaved changes, unless a load or restore is in progress.</summary>
    public void MarkDirty() { if (_suppressDirty == 0) IsDirty = true; }

    /// <summary>
    /// Reads the verifying key as hex text from an embedded resource. A build without that resource
    /// throws here, so the constructor fails.
    /// </summary>
    private static LicenseValidator CreateLicenseValidator(string? keyPath)
    {
        using var stream = typeof(MainWindowViewModel).Assembly.GetManifestResourceStream("CardStudio.PublicKey")
            ?? throw new InvalidOperationException("CardStudio’s public key was not embedded in this build.");
        using var reader = new StreamReader(stream);
        return new LicenseValidator(Convert.FromHexString(reader.ReadToEnd().Trim()), keyPath);
    }

    public bool IsTrialMode => !_isLicensed;
    public bool CanActivateLicense => !_isLicensed;
    public string EditionLabel => IsTrialMode ? "Trial · exports capped at 5 cards" : string.Empty;
    // The dot marks unsaved changes in the window title.
    public string AppTitle => (IsDirty ? "● " : string.Empty) + ProjectDisplayName + " — CardStudio" + (IsTrialMode ? $" ({EditionLabel})" : string.Empty);

    public string BlueprintSizeText => ActiveBlueprint is null
        ? string.Empty
        : $"{ActiveBlueprint.BleedWidthPx} × {ActiveBlueprint.BleedHeightPx} px with bleed · {ActiveBlueprint.Dpi} DPI";

    /// <summary>
    /// Shows a 1-based position, so the third of ten rows reads "3 of 10".
    /// </summary>
    public string CardPositionText => Rows.Count == 0 || SelectedRow is null
        ? "No cards yet"
        : $"{Rows.IndexOf(SelectedRow) + 1} of {Rows.Count}";

    public string CardCountText
    {
        get
        {
            // Pluralises the unique count and appends the DeckRules total only when copies make it
            // differ; 40 rows totalling 60 give "40 cards · 60 with copies".
            var unique = $"{Rows.Count} card{(Rows.Count == 1 ? string.Empty : "s")}";
            var total = DeckRules.TotalCards(ActiveDataset);
            return total == Rows.Count ? unique : $"{unique} · {total} with copies";
        }
    }

    /// <summary>Refreshes the count strings, and the proof grid when it is showing.</summary>
    private void OnRowCountChanged()
    {
        OnPropertyChanged(nameof(CardCountText));
        OnPropertyChanged(nameof(CardPositionText));
        if (IsDeckGridMode)
        {
            RebuildProofGrid();
        }
    }

    public bool HasProblemCards => ProblemCardCount > 0;
    public string ProblemSummaryText => ProblemCardCount == 1
        ? "1 card needs attention ›"
        : $"{ProblemCardCount} cards need attention ›";

    public bool CurrentCardHasProblem => _currentCardProblems.Count > 0;
    /// <summary>
    /// Joins one sentence per problem, telling text that overflows apart from text that had to
    /// shrink.
    /// </summary>
    public string CurrentCardProblemText => string.Join("  ", _currentCardProblems.Select(p =>
        p.Overflows
            ? $"“{p.LayerName}” doesn’t fit. Shorten the text or make its box bigger."
            : $"“{p.LayerName}” had to shrink very small to fit. It may be hard to read when printed."));

    public ObservableCollection<EditableCardRow> Rows { get; } = [];
    public ObservableCollection<LayerBase> Layers { get; } = [];
    public ObservableCollection<Blueprint> Blueprints { get; } = [];
    public ObservableCollection<DeckProofCard> ProofCards { get; } = [];
    public ObservableCollection<StyleRule> SelectedLayerRules { get; } = [];
    public ObservableCollection<string> IconTags { get; } = [];
    public ObservableCollection<string> ColumnNames { get; } = [];
    public ObservableCollection<string> IconChoices { get; } = [];
    /// <summary>
    /// Built-in frame names, sorted once at construction.
    /// </summary>
    public IReadOnlyList<string> FrameStyles { get; } = [.. BuiltInFrames.All.Keys.OrderBy(k => k)];
    public IReadOnlyList<string> AlignChoices { get; } = ["Left", "Center", "Right"];

    public bool HasSelection => SelectedLayer is not null;
    public bool NoSelection => SelectedLayer is null;
    public bool IsTextSelected => SelectedLayer is DynamicTextLayer;
    public bool IsImageSelected => SelectedLayer is ImageLayer;
    public bool IsFrameSelected => SelectedLayer is NineSliceFrameLayer;
    public bool IsPipsSelected => SelectedLayer is PipRepeaterLayer;
    public bool IsQrSelected => SelectedLayer is BarcodeQrLayer;
    public bool ShowTemplateField => SelectedLayer is DynamicTextLayer or PipRepeaterLayer;
    public bool ShowColorField => SelectedLayer is not (null or BarcodeQrLayer);
    public bool ShowSourceField => SelectedLayer is ImageLayer or BarcodeQrLayer;

    public string TemplateLabel => SelectedLayer is PipRepeaterLayer
        ? "How many (number or {column})"
        : "Text — use {column} and [icon]";

    public string ColorLabel => SelectedLayer switch
    {
        DynamicTextLayer => "Text color",
        ShapeBadgeLayer => "Fill color",
        _ => "Tint",
    };

    public string SourceLabel => SelectedLayer is BarcodeQrLayer
        ? "QR code content"
        : "Picture file or {column}";

    public string SelectedLayerKind => SelectedLayer switch
    {
        DynamicTextLayer => "TEXT",
        ImageLayer => "PICTURE",
        NineSliceFrameLayer => "FRAME",
        PipRepeaterLayer => "REPEATING ICONS",
        BarcodeQrLayer => "QR CODE",
        ShapeBadgeLayer => "SHAPE",
        _ => string.Empty,
    };

    public IReadOnlyList<PrintPreset> Presets => PrintPreset.All;

    public IReadOnlyList<string> SampleNames { get; } = SampleProjects.All.Select(s => s.Name).ToList();

    public MainWindowViewModel() : this(null) { }

    // The path is a test seam — production uses the per-user license key file.
    internal MainWindowViewModel(string? licensePath)
    {
        _license = CreateLicenseValidator(licensePath);
        // A lost/corrupt/tampered/for-another-machine key silently falls back to trial mode.
        _isLicensed = _license.TryLoadValidKey(out _);
        // The first sample project seeds the model. The backing fields are set directly, so no
        // change hooks run, and the Sync calls below build the bound collections themselves.
        _project = SampleProjects.All[0].Create();
        _activeBlueprint = _project.Blueprints[0];
        _activeDataset = _project.Datasets[0];
        // The handler is posted to the UI thread before it touches the bound collections. It takes
        // an undo snapshot first, so Ctrl+Z returns to the rows from before the spreadsheet
        // changed.
        _watcher.FileReloaded += (cols, rows) => Dispatcher.UIThread.Post(() =>
        {
            PushUndoSnapshot();
            _activeDataset.Columns = cols;
            _activeDataset.Rows = rows;
            SyncRowsFromDataset();
            StatusText = $"Live-synced {rows.Count} cards from linked spreadsheet.";
        });
        SyncBlueprintsFromProject();
        SyncLayersFromBlueprint();
        SyncIconsFromProject();
        SyncRowsFromDataset();
    }

    /// <summary>
    /// Activates with the key the customer pastes; returns false with a short reason otherwise
    /// (wrong key, tampered, another machine's key).
    /// </summary>
    public bool TryActivateLicense(string key, out string message)
    {
        // On failure the validator's message is returned and the license state is left unchanged.
        if (!_license.TryActivate(key, out message))
        {
            return false;
        }

        _isLicensed = true;
        // These properties derive from _isLicensed rather than from observable fields, so each
        // change notice is raised by hand.
        OnPropertyChanged(nameof(IsTrialMode));
        OnPropertyChanged(nameof(CanActivateLicense));
        OnPropertyChanged(nameof(EditionLabel));
        OnPropertyChanged(nameof(AppTitle));
        StatusText = message;
        return true;
    }

    public void ImportCustomIcon(string filePath)
    {
        // The tag comes from the file name, lowercased with spaces turned into underscores, so
        // "Fire Orb.png" gives fire_orb.
        var tag = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant().Replace(' ', '_');
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        // An existing icon with the same tag in any letter case is replaced, which keeps tags
        // unique.
        Project.Icons.RemoveAll(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));
        Project.Icons.Add(new IconAsset { Tag = tag, FilePath = filePath });
        // The asset cache entry for this path is dropped, so a changed file at the same path is
        // read again.
        _renderer.Assets.Invalidate(filePath);
        MarkDirty();
        SyncIconsFromProject();
        RefreshPreview();
        StatusText = $"Imported icon [{tag}] from {Path.GetFileName(filePath)}";
    }

    /// <summary>
    /// Starts a new deck from the sample template at <paramref name="index"/>, clearing the undo
    /// history and the unsaved-changes flag.
    /// </summary>
    public void LoadSample(int index)
    {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= SampleProjects.All.Count)
        {
            return;
        }

        _watcher.Stop(); // a fresh template isn't made out of the last file's spreadsheet
        LoadProjectModel(SampleProjects.All[index].Create());
        // After LoadProjectModel has cleared the undo history, the new deck has no file path and
        // starts clean.
        CurrentFilePath = null;
        IsDirty = false;
        StatusText = $"Started a new deck from the “{SampleProjects.All[index].Name}” template.";
    }

    private void SyncIconsFromProject()
    {
        IconTags.Clear();
        IconChoices.Clear();
        // Built-in icons come first in tag order, then project icons. IconTags lists every entry,
        // while IconChoices skips a project tag already present as a built-in.
        foreach (var tag in BuiltInIcons.All.Keys.OrderBy(k => k))
        {
            IconTags.Add($"[{tag}]");
            IconChoices.Add(tag);
        }
        foreach (var icon in Project.Icons.OrderBy(i => i.Tag))
        {
            IconTags.Add($"[{icon.Tag}]  ·  {Path.GetFileName(icon.FilePath)}");
            if (!IconChoices.Contains(icon.Tag))
            {
                IconChoices.Add(icon.Tag);
            }
        }
    }

    [RelayCommand]
    private void AddCardRow()
    {
        PushUndoSnapshot();
        // Columns come from the dataset, otherwise from the first row's keys, otherwise a lone
        // Name column for an empty dataset.
        List<string> columns = ActiveDataset.Columns.Count > 0
            ? ActiveDataset.Columns
            : ActiveDataset.Rows.FirstOrDefault()?.Values.Keys.ToList() ?? ["Name"];
        // With 4 rows it yields "CARD-005" and "New Card 5".
        var number = NextFreeCardNumber();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            // Only id and name columns, in any letter case, get values; every other cell starts
            // empty.
            values[column] = column.ToLowerInvariant() switch
            {
                "id" => $"CARD-{number:D3}",
                "name" => $"New Card {number}",
                _ => string.Empty,
            };
        }

        // The new card is appended at the end and selected.
        InsertRow(ActiveDataset.Rows.Count, values);
        StatusText = $"Added {SelectedRow?.Name ?? "a card"}.";
    }

    [RelayCommand]
    private void DuplicateCardRow()
    {
        if (SelectedRow is null)
        {
            return;
        }

        PushUndoSnapshot();
        // A case-insensitive copy of the cell values, so the new row shares no dictionary with the
        // source.
        var values = new Dictionary<string, string>(SelectedRow.Model.Values, StringComparer.OrdinalIgnoreCase);
        // The lookup is case-insensitive, so a column spelled "name" also gets the " copy" suffix.
        if (values.TryGetValue("Name", out var name))
        {
            values["Name"] = name + " copy";
        }

        // A copied id would repeat the source's, so a fresh CARD number replaces it.
        if (values.ContainsKey("id"))
        {
            values["id"] = $"CARD-{NextFreeCardNumber():D3}";
        }

        // The copy is inserted right after the source and selected.
        InsertRow(Rows.IndexOf(SelectedRow) + 1, values);
        StatusText = $"Duplicated {name ?? "the card"}.";
    }

    /// <summary>
    /// The 1-based position of a new card, or the next number after it when a card already holds
    /// that number's CARD id, as it can after a deletion.
    /// </summary>
    private int NextFreeCardNumber()
    {
        // Starts at count + 1 and steps past numbers already used as CARD ids; 4 rows where one
        // holds CARD-005 give 6.
        var number = ActiveDataset.Rows.Count + 1;
        while (ActiveDataset.Rows.Any(r => r.GetValue("id") == $"CARD-{number:D3}")) number++;
        return number;
    }

    [RelayCommand]
    private void DeleteCardRow()
    {
        if (SelectedRow is null)
        {
            return;
        }

        PushUndoSnapshot();
        // The index is read before removal, so the selection can stay at the same position.
        var index = Rows.IndexOf(SelectedRow);
        var name = SelectedRow.Name;
        ActiveDataset.Rows.Remove(SelectedRow.Model);
        Rows.RemoveAt(index);
        // RowIndex is renumbered to list position after the removal.
        for (var i = 0; i < ActiveDataset.Rows.Count; i++)
        {
            ActiveDataset.Rows[i].RowIndex = i;
        }

        // Selects the row that moved into the gap, or the new last row when the last one was
        // deleted; deleting index 4 of 5 selects index 3.
        SelectedRow = Rows.Count == 0 ? null : Rows[Math.Min(index, Rows.Count - 1)];
        OnRowCountChanged();
        StatusText = $"Deleted {(string.IsNullOrWhiteSpace(name) ? "the card" : name)}. Press Ctrl+Z to bring it back.";
    }

    private void InsertRow(int index, Dictionary<string, string> values)
    {
        // Clamped so callers can pass any position; 99 with 10 rows appends.
        index = Math.Clamp(index, 0, ActiveDataset.Rows.Count);
        var model = new DatasetRow { Values = values };
        ActiveDataset.Rows.Insert(index, model);
        for (var i = 0; i < ActiveDataset.Rows.Count; i++)
        {
            ActiveDataset.Rows[i].RowIndex = i;
        }

        // The bound row wraps the same model object at the same index, so both lists keep one
        // order.
        var row = new EditableCardRow(model, OnRowEdited);
        Rows.Insert(index, row);
        SelectedRow = row;
        OnRowCountChanged();
    }

    private void OnRowEdited()
    {
        MarkDirty();
        OnPropertyChanged(nameof(CardCountText));
        RefreshPreview();
    }

    private void ScheduleFitCheck()
    {
        // The timer is made once and reused. Its tick stops it, so each burst of calls leads to a
        // single check.
        if (_fitTimer is null)
        {
            _fitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _fitTimer.Tick += (_, _) =>
            {
                _fitTimer.Stop();
                CheckTextFit();
            };
        }

        // Stop followed by Start restarts the interval, so the check runs 400 ms after the last
        // call; calls at 0, 100 and 300 ms produce one check near 700 ms.
        _fitTimer.Stop();
        _fitTimer.Start();
    }

    public void CheckTextFit()
    {
        if (ActiveBlueprint is null)
        {
            return;
        }

        var icons = Project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        // Rebuilt from scratch on every check, holding only rows with at least one problem, keyed
        // by row id.
        _fitProblems.Clear();
        foreach (var row in ActiveDataset.Rows)
        {
            var problems = _renderer.FindTextProblems(ActiveBlueprint, row, icons);
            if (problems.Count > 0)
            {
                _fitProblems[row.Id] = problems;
            }
        }

        // Setting the count raises HasProblemCards and ProblemSummaryText.
        ProblemCardCount = _fitProblems.Count;
    }

    [RelayCommand]
    private void NextProblemCard()
    {
        // Checks immediately instead of waiting for the debounce, so the jump uses current
        // results.
        CheckTextFit();
        if (Rows.Count == 0 || _fitProblems.Count == 0)
        {
            return;
        }

        // The search starts after the current row and wraps around, or starts at index 0 with no
        // selection. With 10 rows and the current at 8, it checks 9, 0, 1, … and finally 8 itself.
        var current = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        for (var step = 1; step <= Rows.Count; step++)
        {
            var row = Rows[(current + step) % Rows.Count];
            if (_fitProblems.ContainsKey(row.Model.Id))
            {
                // Leaves the grid, so the chosen card shows in the single-card preview.
                IsDeckGridMode = false;
                SelectedRow = row;
                StatusText = $"{row.Name}: {CurrentCardProblemText}";
                return;
            }
        }
    }

    /// <summary>
    /// Starts a deck from a template, scaled to the chosen print preset, with one card per row of
    /// the pasted card list.
    /// </summary>
    public void QuickStart(int templateIndex, PrintPreset preset, string cardList)
    {
        // An out-of-range index is clamped rather than rejected.
        templateIndex = Math.Clamp(templateIndex, 0, SampleProjects.All.Count - 1);
        var project = SampleProjects.All[templateIndex].Create();
        foreach (var blueprint in project.Blueprints)
        {
            // Each layout is rescaled to the chosen preset before loading.
            LayoutScaler.ApplyPresetScaled(blueprint, preset);
        }

        var dataset = project.Datasets[0];
        // Counts the cards made from the pasted list; zero means the template's own rows are kept.
        var cardName = 0;
        // The pasted text is parsed and mapped onto the template's columns. With no rows, the
        // template dataset stays as it was.
        var mapping = PastedTable.Map(PastedTable.Parse(cardList), DeckRules.AllColumns(dataset));
        if (mapping.Rows.Count > 0)
        {
            dataset.Columns = [.. mapping.Columns];
            dataset.Rows = [.. mapping.Rows.Select((values, i) => new DatasetRow { RowIndex = i, Values = new Dictionary<string, string>(values, System.StringComparer.OrdinalIgnoreCase) })];
            FillMissingIds(dataset);
            cardName = dataset.Rows.Count;
        }

        _watcher.Stop();
        LoadProjectModel(project);
        CurrentFilePath = null;
        // A deck built from a pasted list counts as unsaved work, while a plain template starts
        // clean.
        IsDirty = cardName > 0;
        CheckTextFit();
        StatusText = cardName > 0
            ? $"Made {cardName} cards from your list. Fill in the other columns below, or paste more rows with Ctrl+V."
            : $"Started a new deck from the “{SampleProjects.Kinds[templateIndex].Title}” template.";
    }

    /// <summary>
    /// Reads pasted text as a table and maps it onto this deck's columns
    /// (see <see cref="PastedTable"/>); null when it has no rows.
    /// </summary>
    public PastedTable.Mapping? ReadPastedCards(string text)
    {
        var mapping = PastedTable.Map(PastedTable.Parse(text), DeckRules.AllColumns(ActiveDataset));
        return mapping.Rows.Count == 0 ? null : mapping;
    }

    public void ApplyPastedCards(PastedTable.Mapping mapping, bool replaceExisting)
    {
        PushUndoSnapshot();
        // The number of replaced cards is taken before the clear, for the status message.
        var replaced = replaceExisting ? ActiveDataset.Rows.Count : 0;
        // The mapping's column list becomes the dataset's, and every remaining row gains empty
        // cells for columns the paste introduced.
        ActiveDataset.Columns = [.. mapping.Columns];
        if (replaceExisting)
        {
            ActiveDataset.Rows.Clear();
        }
        foreach (var row in ActiveDataset.Rows)
        {
            foreach (var column in mapping.NewColumns)
            {
                row.Values.TryAdd(column, string.Empty);
            }
        }

        // Index of the first pasted row, which is selected after the sync.
        var firstNew = ActiveDataset.Rows.Count;
        foreach (var values in mapping.Rows)
        {
            ActiveDataset.Rows.Add(new DatasetRow { Values = new Dictionary<string, string>(values, System.StringComparer.OrdinalIgnoreCase) });
        }

        for (var i = 0; i < ActiveDataset.Rows.Count; i++)
        {
            ActiveDataset.Rows[i].RowIndex = i;
        }

        // Blank ids in both the pasted and the existing rows get fresh tags.
        FillMissingIds(ActiveDataset);
        SyncRowsFromDataset(firstNew);
        CheckTextFit();

        var count = $"{mapping.Rows.Count} card{(mapping.Rows.Count == 1 ? string.Empty : "s")}";
        var gained = mapping.NewColumns.Count == 0 ? string.Empty : $" New columns: {string.Join(", ", mapping.NewColumns)}.";
        StatusText = replaceExisting
            ? $"Replaced {replaced} cards with {count} from the clipboard.{gained} Ctrl+Z puts the old ones back."
            : $"Added {count} from the clipboard.{gained}";
    }

    /// <summary>Fills any blank <c>id</c> cell with a free <c>CARD-001</c>-style tag.</summary>
    private static void FillMissingIds(Dataset dataset)
    {
        // The id column is matched in any letter case and then used with its stored spelling;
        // without one, there is nothing to fill.
        var idColumn = DeckRules.AllColumns(dataset).FirstOrDefault(c => c.Equals("id", System.StringComparison.OrdinalIgnoreCase));
        if (idColumn is null)
        {
            return;
        }

        // Every id already present is reserved, so filling never repeats one. With CARD-001 and
        // CARD-003 taken, two blank rows get CARD-002 and CARD-004.
        var taken = new HashSet<string>(dataset.Rows.Select(r => r.GetValue(idColumn)), System.StringComparer.OrdinalIgnoreCase);
        var next = 1;
        foreach (var row in dataset.Rows.Where(r => string.IsNullOrWhiteSpace(r.GetValue(idColumn))))
        {
            string candidate;
            // next keeps rising across rows, so each blank row gets the next unused tag.
            do { candidate = $"CARD-{next++:D3}"; } while (taken.Contains(candidate));
            taken.Add(candidate);
            row.Values[idColumn] = candidate;
        }
    }

    /// <summary>
    /// The column dropped art should go into — reuses whichever column an existing single-column
    /// art layer already references, otherwise creates an <c>art_path</c> column and a matching
    /// picture slot above the background so newly added art stays visible.
    /// </summary>
    private string ArtColumnForDrop(out bool addedSlot)
    {
        // Visible layers first, so with more than one Picture slot an import still fills the
        // one you can see.
        foreach (var image in ActiveBlueprint.Layers.OfType<ImageLayer>().OrderByDescending(l => l.Visible))
        {
            // Only a template that is exactly one {column} placeholder, with optional surrounding
            // spaces, counts: "{art_path}" matches, while "art/{Name}.png" doesn't.
            var match = SingleColumnTemplate().Match(image.SourceTemplate ?? string.Empty);
            if (match.Success)
            {
                addedSlot = false;
                // EnsureColumn returns the dataset's own spelling when the column already exists
                // in any letter case.
                return EnsureColumn(match.Groups[1].Value.Trim());
            }
        }

        // With no usable picture layer, an art_path column and a new picture layer are added.
        addedSlot = true;
        var column = EnsureColumn("art_path");
        var blueprint = ActiveBlueprint;
        // Sized from the bleed size: 10 % in from the left, 16 % down, 80 % wide and 36 % tall. A
        // 750×1050 card gives a layer at 75,168 measuring 600×378.
        var layer = new ImageLayer
        {
            Name = "Card Art",
            X = MathF.Round(blueprint.BleedWidthPx * 0.1f),
            Y = MathF.Round(blueprint.BleedHeightPx * 0.16f),
            Width = MathF.Round(blueprint.BleedWidthPx * 0.8f),
            Height = MathF.Round(blueprint.BleedHeightPx * 0.36f),
            MaskShape = ImageMaskShape.RoundedRectangle,
            CornerRadius = 18,
            SourceTemplate = $"{{{column}}}",
        };
        // Inserted at index 1, just above the bottom layer, or at 0 when the layout is empty;
        // ZIndex is then renumbered to list order.
        blueprint.Layers.Insert(Math.Min(1, blueprint.Layers.Count), layer);
        for (var i = 0; i < blueprint.Layers.Count; i++)
        {
            blueprint.Layers[i].ZIndex = i;
        }

        // The new layer is selected so it can be moved right away.
        SyncLayersFromBlueprint(layer.Id);
        return column;
    }

    [GeneratedRegex("^\\s*\\{([^{}]+)\\}\\s*$")]
    private static partial Regex SingleColumnTemplate();

    private string EnsureColumn(string column)
    {
        var columns = DeckRules.AllColumns(ActiveDataset);
        if (columns.FirstOrDefault(c => c.Equals(column, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            // A dataset with no explicit column list gets one written from the detected columns,
            // so later code sees the column there.
            if (ActiveDataset.Columns.Count == 0)
            {
                ActiveDataset.Columns = [.. columns];
            }

            return existing;
        }

        // A new column is appended, and every row gets an empty cell for it.
        ActiveDataset.Columns = [.. columns, column];
        foreach (var row in ActiveDataset.Rows)
        {
            row.Values.TryAdd(column, string.Empty);
        }

        return column;
    }

    /// <summary>Expands a dropped list of files and/or folders into image paths — folders are walked for anything ArtMatcher recognizes.</summary>
    public static List<string> CollectImageFiles(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // Folders are searched recursively, taking image files until 5000 paths have
                    // been collected in total.
                    files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Where(ArtMatcher.IsImage)
                        .Take(5000 - files.Count));
                }
                else if (File.Exists(path) && ArtMatcher.IsImage(path))
                {
                    files.Add(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder shouldn't abort the whole drop — skip it, keep the rest.
            }

            // Once the 5000 cap is reached, the remaining dropped paths are ignored.
            if (files.Count >= 5000)
            {
                break;
            }
        }
        return files;
    }

    /// <summary>Matches pictures to cards by file name and points each matched card's art column at its picture.</summary>
    public int MatchArt(IReadOnlyList<string> imageFiles)
    {
        if (imageFiles.Count == 0)
        {
            StatusText = "No pictures found. CardStudio reads PNG, JPG, WebP, BMP, GIF and SVG files.";
            return 0;
        }

        var match = ArtMatcher.Match(imageFiles, ActiveDataset.Rows);
        if (match.Matches.Count == 0)
        {
            StatusText = $"None of the {imageFiles.Count} pictures matched a card name. Name each file after its card, like “Fireball.png”.";
            return 0;
        }

        // The snapshot comes after the no-match checks, so a drop that changes nothing adds no
        // undo step.
        PushUndoSnapshot();
        // This call may add a column and a layer, and the snapshot above lets undo remove them.
        var column = ArtColumnForDrop(out var addedSlot);
        foreach (var (row, path) in match.Matches)
        {
            row.Values[column] = path;
        }

        // Keeps the current card selected after the rows are rebuilt. A missing selection or an
        // index of -1 becomes 0.
        var selected = SelectedRow is null ? 0 : Rows.IndexOf(SelectedRow);
        SyncRowsFromDataset(Math.Max(0, selected));
        CheckTextFit();
        var count = $"{match.Matches.Count} card{(match.Matches.Count == 1 ? string.Empty : "s")}";
        var detail = string.Empty;
        if (addedSlot)
        {
            detail += " A picture spot was added to the layout; drag it to where you want it.";
        }

        if (match.UnmatchedFiles.Count > 0)
        {
            // Names up to three unmatched files and adds an ellipsis when there are more.
            var sample = string.Join(", ", match.UnmatchedFiles.Take(3).Select(Path.GetFileName));
            detail += $" {match.UnmatchedFiles.Count} didn’t match a card name ({sample}{(match.UnmatchedFiles.Count > 3 ? ", …" : string.Empty)}).";
        }

        StatusText = $"Added art to {count}." + detail;
        return match.Matches.Count;
    }

    /// <summary>
    /// Points just the selected card's art at one dropped-on image — unlike
    /// <see cref="MatchArt"/>, which fits a whole batch of files against the deck by name.
    /// </summary>
    public void SetCardArt(string imageFile)
    {
        if (SelectedRow is null || !ArtMatcher.IsImage(imageFile))
        {
            return;
        }

        PushUndoSnapshot();
        var column = ArtColumnForDrop(out var addedSlot);
        // The position is read before the sync replaces the row objects.
        var position = Rows.IndexOf(SelectedRow);
        SelectedRow.Model.Values[column] = imageFile;
        SyncRowsFromDataset(position);
        // SelectedRow here is the rebuilt row at the same position.
        StatusText = $"Set the picture for {SelectedRow?.Name}." + (addedSlot ? " A picture spot was added to the layout." : string.Empty);
    }

    [RelayCommand]
    private void NextCard()
    {
        if (Rows.Count == 0)
        {
            return;
        }

        // Wraps from the last row to the first, and starts at the first row when nothing is
        // selected.
        var current = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        SelectedRow = Rows[(current + 1) % Rows.Count];
    }

    [RelayCommand]
    private void PreviousCard()
    {
        if (Rows.Count == 0)
        {
            return;
        }

        // Wraps from the first row to the last, and starts at the last row when nothing is
        // selected.
        var current = SelectedRow is null ? 0 : Rows.IndexOf(SelectedRow);
        SelectedRow = Rows[(current - 1 + Rows.Count) % Rows.Count];
    }

    public void SelectProofCard(DeckProofCard card)
    {
        SelectedRow = card.Row;
        IsDeckGridMode = false;
    }

    /// <summary>File dialogs stay in the view; this takes the path the user chose.</summary>
    public void SaveProjectToPath(string path)
    {
        // The path and the clean flag are set only after Save returns, so a save that throws
        // leaves the deck marked as before.
        _repo.Save(path, Project);
        CurrentFilePath = path;
        IsDirty = false;
        StatusText = $"Saved {Path.GetFileName(path)} — pictures and icons are packed inside the file.";
    }

    public void LoadProjectFromPath(string path)
    {
        // The load runs before the old watcher stops, so if Load throws, the current deck and its
        // watcher stay as they were.
        var loaded = _repo.Load(path);
        _watcher.Stop();
        LoadProjectModel(loaded);
        // The linked spreadsheet is watched again only if that file still exists.
        if (!string.IsNullOrWhiteSpace(ActiveDataset.LinkedFilePath) && File.Exists(ActiveDataset.LinkedFilePath))
        {
            _watcher.Watch(ActiveDataset.LinkedFilePath);
        }

        CurrentFilePath = path;
        IsDirty = false;
        StatusText = $"Opened {Path.GetFileName(path)}.";
    }

    public void ImportSpreadsheet(string path)
    {
        // The file is read before the snapshot, so an import that throws leaves undo history
        // untouched.
        var (columns, rows) = SpreadsheetImporter.LoadFile(path);
        PushUndoSnapshot();
        ActiveDataset.Columns = columns;
        ActiveDataset.Rows = rows;
        ActiveDataset.LinkedFilePath = path;
        // From here on, changes saved to the file come back through the watcher's FileReloaded
        // handler set up in the constructor.
        _watcher.Watch(path);
        SyncRowsFromDataset();
        StatusText = $"Linked {rows.Count} cards from {Path.GetFileName(path)}. Edits you save in the spreadsheet show up here automatically.";
    }

    public void ExportCsvToPath(string path)
    {
        _watcher.SuppressSelfWrite(() => SpreadsheetImporter.SaveCsv(path, ActiveDataset));
        StatusText = $"Exported CSV to {Path.GetFileName(path)}";
    }

    public async Task RunExportAsync(ExportTarget target, string outputDir)
    {
        StatusText = $"Exporting ({target})...";
        // A second layout, if there is one, is passed as the card back and turns on duplex backs.
        var options = new ExportOptions
        {
            Target = target,
            OutputDirectory = outputDir,
            IncludeDuplexBacks = Project.Blueprints.Count > 1,
            BackBlueprint = Project.Blueprints.Skip(1).FirstOrDefault(),
            IsTrialMode = IsTrialMode,
        };
        IsExporting = true;
        ExportProgress = 0;
        try
        {
            // The exporter runs on a worker thread and reports progress as 0–1, which is shown as
            // 0–100 on the UI thread.
            var progress = new UiProgress(value => ExportProgress = Math.Clamp(value, 0d, 1d) * 100d);
            var result = await Task.Run(() => _exporter.Export(Project, ActiveDataset, ActiveBlueprint, options, progress, CancellationToken.None));
            LastExportFolder = outputDir;
            StatusText = IsTrialMode
                ? $"Trial Exported {result.CardsExported} cards (5-card cap + watermark) -> {outputDir}"
                : $"Exported {result.CardsExported} cards -> {outputDir}";
        }
        finally
        {
            // Cleared even when the export throws; the exception still reaches the caller.
            IsExporting = false;
        }
    }

    [RelayCommand]
    private void OpenExportFolder()
    {
        if (string.IsNullOrEmpty(LastExportFolder) || !Directory.Exists(LastExportFolder))
        {
            return;
        }

        try
        {
            // Shell execute opens the folder with the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = LastExportFolder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText = $"Couldn’t open the folder: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task GenerateComfyArtAsync()
    {
        try
        {
            // Talks to an image-generation server on the local machine, and stops with a message
            // if it doesn't answer.
            using var provider = new ComfyUiArtProvider("http://127.0.0.1:8188", null);
            if (!await provider.IsAvailableAsync(CancellationToken.None))
            {
                StatusText = "ComfyUI isn’t running at http://127.0.0.1:8188. Start ComfyUI, then try again.";
                return;
            }

            // Images are written to a GeneratedArt folder under the user's Documents.
            var outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "CardStudio", "GeneratedArt");
            StatusText = "Generating art with your local ComfyUI...";
            // The prompt template uses {Name}, {Faction} and {Rarity} placeholders.
            var generated = await provider.BatchGenerateAsync(
                ActiveDataset,
                "trading card game illustration, {Name}, {Faction} theme, {Rarity}, high detail",
                outputDir,
                true,
                null,
                CancellationToken.None);
            MarkDirty();
            RefreshPreview();
            StatusText = $"Generated {generated} art images.";
        }
        catch (Exception ex)
        {
            StatusText = $"ComfyUI art generation failed: {ex.Message}";
        }
    }

    private void LoadProjectModel(CardProject loaded)
    {
        // Undo history from the previous project can't apply to the new one.
        _undoStack.Clear();
        _redoStack.Clear();

        // Replacing the project isn't an edit, so the syncs below mustn't mark it dirty.
        _suppressDirty++;
        try
        {
            // A project without layouts or datasets gets an empty one of each, so index 0 below
            // always exists.
            if (loaded.Blueprints.Count == 0)
            {
                loaded.Blueprints.Add(new Blueprint());
            }

            if (loaded.Datasets.Count == 0)
            {
                loaded.Datasets.Add(new Dataset());
            }

            Project = loaded;
            SyncBlueprintsFromProject();
            // Setting ActiveBlueprint runs OnActiveBlueprintChanged, which syncs the preset, the
            // layers and the preview.
            ActiveBlueprint = Project.Blueprints[0];
            ActiveDataset = Project.Datasets[0];
            SyncLayersFromBlueprint();
            SyncIconsFromProject();
            SyncRowsFromDataset();
        }
        finally
        {
            _suppressDirty--;
        }
    }

    /// <summary>
    /// A <see cref="IProgress{T}"/> that marshals each report to the UI thread — the exporter's
    /// worker reports through it, and the progress bar must only ever be touched there.
    /// </summary>
    private sealed class UiProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => Dispatcher.UIThread.Post(() => report(value));
    }

    public void Dispose()
    {
        // Releases the thumbnails, the watcher, the renderer and the preview bitmap held by this
        // view model.
        foreach (var card in ProofCards)
        {
            card.Thumbnail.Dispose();
        }

        _watcher.Dispose();
        _renderer.Dispose();
        PreviewBitmap?.Dispose();
    }

    partial void OnActiveBlueprintChanged(Blueprint value)
    {
        if (value is null)
        {
            return;
        }

        // Matching the preset to the new layout isn't an edit. The dirty flag is suppressed, and
        // _syncingPreset stops OnSelectedPresetChanged from rescaling.
        _suppressDirty++;
        _syncingPreset = true;
        try
        {
            SelectedPreset = PrintPreset.GetById(value.PresetId);
        }
        finally
        {
            _syncingPreset = false;
            _suppressDirty--;
        }

        SyncLayersFromBlueprint();
        OnPropertyChanged(nameof(BlueprintSizeText));
        RefreshPreview();
    }

    partial void OnSelectedRowChanged(EditableCardRow? value)
    {
        OnPropertyChanged(nameof(CardPositionText));
        RefreshPreview();
    }

    partial void OnShowPrintGuidesChanged(bool value)
    {
        RefreshPreview();
    }

    partial void OnIsDeckGridModeChanged(bool value)
    {
        if (value)
        {
            RebuildProofGrid();
        }
    }

    partial void OnSelectedPresetChanged(PrintPreset value)
    {
        // Ignores changes made while syncing, and picking the preset the layout already uses.
        if (value is null || ActiveBlueprint is null || _syncingPreset || ActiveBlueprint.PresetId == value.Id)
        {
            return;
        }

        PushUndoSnapshot();
        // Rescales the layout's layers to the new card size; the snapshot above lets undo restore
        // the old size.
        LayoutScaler.ApplyPresetScaled(ActiveBlueprint, value);
        SyncLayersFromBlueprint(SelectedLayer?.Id);
        OnPropertyChanged(nameof(BlueprintSizeText));
        RefreshPreview();
        ScheduleFitCheck();
        StatusText = $"Card size: {value.Name}. Everything on the card was resized to match.";
    }

    partial void OnSelectedLayerChanged(LayerBase? value)
    {
        // The rule list is rebuilt on every selection change, including a change to no layer.
        SelectedLayerRules.Clear();
        foreach (var property in new[]
        {
            nameof(HasSelection), nameof(NoSelection), nameof(IsTextSelected), nameof(IsImageSelected),
            nameof(IsFrameSelected), nameof(IsPipsSelected), nameof(IsQrSelected), nameof(ShowTemplateField),
            nameof(ShowColorField), nameof(ShowSourceField), nameof(TemplateLabel), nameof(ColorLabel),
            nameof(SourceLabel), nameof(SelectedLayerKind),
        })
        {
            // These read-only properties depend on the selected layer's kind, so each change
            // notice is raised here.
            OnPropertyChanged(property);
        }

        if (value is null)
        {
            RefreshPreview();
            return;
        }

        foreach (var rule in value.Rules)
        {
            SelectedLayerRules.Add(rule);
        }

        // Every Inspector field is loaded under the guard, so their change hooks neither write
        // back nor push undo steps.
        _loadingInspector = true;
        try
        {
            InspectorName = value.Name;
            SyncInspectorGeometry();
            InspectorRotation = ToDecimal(value.RotationDegrees);
            // Opacity from 0–1 is shown as a rounded percentage, so 0.456 gives 46.
            InspectorOpacityPercent = ToDecimal(MathF.Round(Math.Clamp(value.Opacity, 0, 1) * 100f));

            InspectorTextTemplate = value is DynamicTextLayer text ? text.TextTemplate
                : value is PipRepeaterLayer pips ? pips.CountTemplate
                : string.Empty;
            InspectorFontSize = value is DynamicTextLayer sized ? ToDecimal(sized.FontSize) : 34m;
            InspectorBold = value is DynamicTextLayer boldText && boldText.Bold;
            InspectorAlignIndex = value is DynamicTextLayer aligned ? (int)aligned.HorizontalAlign : 0;
            InspectorShowPlaceholder = value is not ImageLayer img || img.ShowPlaceholder;
            // One color field per kind: text color, fill, or tint, with a default when the tint is
            // unset.
            InspectorColorHex = value is DynamicTextLayer coloredText ? coloredText.TextColorHex
                : value is ShapeBadgeLayer badge ? badge.FillHex
                : value is NineSliceFrameLayer frame ? frame.TintHex ?? "#FFFFFF"
                : value is PipRepeaterLayer tintedPips ? tintedPips.TintHex ?? "#FACC15"
                : value is ImageLayer tintedImage ? tintedImage.TintHex ?? "#FFFFFF"
                : "#FFFFFF";
            InspectorSourceTemplate = value is ImageLayer art ? art.SourceTemplate
                : value is BarcodeQrLayer qr ? qr.ValueTemplate
                : string.Empty;
            InspectorFrameStyle = value is NineSliceFrameLayer styledFrame ? styledFrame.FrameSource : null;
            InspectorIconTag = value is PipRepeaterLayer iconPips ? iconPips.IconTag : null;
            InspectorOutlineHex = value is DynamicTextLayer outlined ? outlined.OutlineHex ?? string.Empty : string.Empty;
            // TintHex is preferred when both bindings exist.
            InspectorBindColorColumn = value.DataBindings.TryGetValue("TintHex", out var tintColumn) ? tintColumn
                : value.DataBindings.TryGetValue("FillHex", out var fillColumn) ? fillColumn : string.Empty;
        }
        finally
        {
            _loadingInspector = false;
        }

        RefreshPreview();
    }

    /// <summary>
    /// Choosing a sample in the picker replaces the current deck immediately.
    /// </summary>
    partial void OnSelectedSampleIndexChanged(int value) => LoadSample(value);

    partial void OnInspectorNameChanged(string value)
    {
        InspectorEdited();
    }

    partial void OnInspectorXChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorYChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorWidthChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorHeightChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorRotationChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorOpacityPercentChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorBoldChanged(bool value)
    {
        InspectorEdited();
    }

    partial void OnInspectorAlignIndexChanged(int value)
    {
        InspectorEdited();
    }

    partial void OnInspectorShowPlaceholderChanged(bool value)
    {
        InspectorEdited();
    }

    partial void OnInspectorFrameStyleChanged(string? value)
    {
        // Clearing the style to null or blank doesn't count as an edit.
        if (!string.IsNullOrWhiteSpace(value))
        {
            InspectorEdited();
        }
    }

    partial void OnInspectorIconTagChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            InspectorEdited();
        }
    }

    partial void OnInspectorTextTemplateChanged(string value)
    {
        InspectorEdited();
    }

    partial void OnInspectorFontSizeChanged(decimal? value)
    {
        InspectorEdited();
    }

    partial void OnInspectorColorHexChanged(string? oldValue, string newValue)
    {
        // Parsed colors are compared, so rewriting the same color in a different spelling, such as
        // lowercase hex, doesn't push an undo step.
        if (!string.IsNullOrWhiteSpace(oldValue) && AssetCache.ParseColor(oldValue, SKColors.Transparent) == AssetCache.ParseColor(newValue, SKColors.Transparent))
        {
            return; // only the spelling of the hex changed, not the color
        }

        InspectorEdited();
    }

    partial void OnInspectorSourceTemplateChanged(string value)
    {
        InspectorEdited();
    }

    partial void OnInspectorOutlineHexChanged(string value)
    {
        InspectorEdited();
    }

    partial void OnInspectorBindColorColumnChanged(string value)
    {
        InspectorEdited();
    }
}

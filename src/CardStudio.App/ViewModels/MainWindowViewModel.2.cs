/*
 * Runs the card designer's main window. It holds the open project, the active layout and dataset,
 * and copies them into observable collections (Rows, Layers, Blueprints, icon and column lists)
 * that the views bind to. Edits come in through inspector change handlers, relay commands and
 * public methods. Each content change pushes a JSON undo snapshot before it mutates the model,
 * then marks the deck dirty and re-renders the preview. _suppressDirty and _loadingInspector
 * switch off those side effects while the code itself fills fields or swaps projects. Saving,
 * spreadsheet linking, export on a worker thread and license checks all work on this same state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CardStudio.Core.Models;
using CardStudio.Export;
using CardStudio.Data;
using CardStudio.AI;
using CardStudio.Rendering;
using SkiaSharp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace CardStudio.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Draws the single preview and every proof-grid thumbnail, and exposes the asset cache that
    /// ImportCustomIcon invalidates; Dispose disposes it.
    /// </summary>
    private readonly CardRenderer _renderer;
    private readonly ProjectRepository _repo;
    private readonly DeckExporter _exporter;
    /// <summary>
    /// Follows the linked spreadsheet. Its FileReloaded handler, attached in the constructor,
    /// replaces the dataset. LoadSample and LoadProjectModel callers stop it before another project
    /// takes over.
    /// </summary>
    private readonly LiveFileWatcher _watcher;

    // ---- Undo / redo. Content mutations call PushUndoSnapshot() BEFORE they change     ----
    // ---- anything, so Undo can restore the state that existed a moment ago.           ----
    private const int MaxUndoSteps = 100;
    /// <summary>
    /// The newest snapshot is at the end. When the count passes MaxUndoSteps, entry 0 is dropped,
    /// so at most 100 steps remain.
    /// </summary>
    private readonly List<UndoState> _undoStack = [];
    /// <summary>
    /// Only Undo fills this list, and every PushUndoSnapshot empties it, so a fresh edit discards
    /// the redo branch.
    /// </summary>
    private readonly List<UndoState> _redoStack = [];
    /// <summary>
    /// A counter rather than a flag, so nested suppressors unwind correctly. LoadProjectModel
    /// raises it, and the OnActiveBlueprintChanged it triggers raises it again.
    /// </summary>
    private int _suppressDirty;                 // >0 while loading/syncing — no dirty-marking
    /// <summary>
    /// While true, InspectorEdited returns at once. Filling fields from a layer therefore never
    /// writes back to the layer or pushes undo.
    /// </summary>
    private bool _loadingInspector;             // true while filling inspector fields from a layer
    /// <summary>
    /// Together with _lastInspectorUndoLayer, this decides whether an inspector edit or a nudge
    /// starts a new undo step or joins the current burst.
    /// </summary>
    private DateTime _lastInspectorUndo;        // throttles snapshots while typing in the inspector
    private string? _lastInspectorUndoLayer;

    /// <summary>
    /// Replacing the project also refreshes the title and the display name, because
    /// ProjectDisplayName falls back to Project.Name.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AppTitle), nameof(ProjectDisplayName))]
    public partial CardProject Project { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AppTitle), nameof(SaveStateText))]
    public partial bool IsDirty { get; set; }

    /// <summary>
    /// The path decides whether the title shows the file name or the project name, and whether an
    /// unsaved deck counts as new.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AppTitle), nameof(ProjectDisplayName), nameof(SaveStateText))]
    public partial string? CurrentFilePath { get; set; }

    [ObservableProperty] public partial bool IsExporting { get; set; }
    [ObservableProperty] public partial double ExportProgress { get; set; }   // 0–100
    /// <summary>
    /// HasExportFolder turns true once RunExportAsync records a folder, which enables
    /// OpenExportFolder.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExportFolder))]
    public partial string? LastExportFolder { get; set; }
    public bool HasExportFolder => !string.IsNullOrEmpty(LastExportFolder);

    /// <summary>A human line describing whether the current deck is saved.</summary>
    public string SaveStateText => IsDirty ? "Unsaved changes" : string.IsNullOrEmpty(CurrentFilePath) ? "New deck · not saved yet" : "All changes saved";
    /// <summary>
    /// With a path ending in "Goblins.cardproj" this gives "Goblins". Before the first save it
    /// shows Project.Name.
    /// </summary>
    public string ProjectDisplayName => string.IsNullOrEmpty(CurrentFilePath) ? Project.Name : Path.GetFileNameWithoutExtension(CurrentFilePath);

    /// <summary>
    /// Does nothing while _suppressDirty is above zero. LoadSample, SaveProjectToPath and
    /// LoadProjectFromPath set IsDirty directly instead.
    /// </summary>
    public void MarkDirty() { if (_suppressDirty == 0) IsDirty = true; }

    /// <summary>
    /// Reads the embedded text resource, trims it and hex-decodes it into the key bytes for the
    /// validator. If the resource is absent, it throws InvalidOperationException.
    /// Convert.FromHexString throws FormatException on an odd length or on non-hex characters.
    /// </summary>
    private static CardStudio.Core.Licensing.LicenseValidator CreateLicenseValidator(string? keyPath)
    {
        // GetManifestResourceStream returns null when no resource has that name, which triggers
        // the throw.
        using var pk = typeof(MainWindowViewModel).Assembly.GetManifestResourceStream("CardStudio.PublicKey")
            ?? throw new InvalidOperationException("CardStudio’s public key was not embedded in this build.");
        using var reader = new StreamReader(pk);
        byte[] publicKey = Convert.FromHexString(reader.ReadToEnd().Trim());
        return new CardStudio.Core.Licensing.LicenseValidator(publicKey, keyPath);
    }
    /// <summary>
    /// Created once in the constructor. It is used for the first key check and for later
    /// activations.
    /// </summary>
    private readonly CardStudio.Core.Licensing.LicenseValidator _license;
    /// <summary>
    /// Set from the stored key in the constructor and set to true by TryActivateLicense. Nothing
    /// here sets it back to false.
    /// </summary>
    private bool _isLicensed;
    /// <summary>
    /// These are computed properties, so TryActivateLicense raises their change notifications
    /// itself.
    /// </summary>
    public bool IsTrialMode => !_isLicensed;
    public bool CanActivateLicense => !_isLicensed;
    public string EditionLabel => IsTrialMode ? "Trial · exports capped at 5 cards" : string.Empty;

    /// <summary>
    /// For a dirty, unlicensed deck saved as Goblins, the title is "● Goblins — CardStudio (Trial ·
    /// exports capped at 5 cards)".
    /// </summary>
    public string AppTitle =>
        (IsDirty ? "● " : "") + ProjectDisplayName + " — CardStudio" + (IsTrialMode ? " (" + EditionLabel + ")" : "");

    /// <summary>
    /// Empty while no layout is active. OnActiveBlueprintChanged and OnSelectedPresetChanged
    /// re-raise it.
    /// </summary>
    public string BlueprintSizeText => ActiveBlueprint is not null
        ? $"{ActiveBlueprint.BleedWidthPx} × {ActiveBlueprint.BleedHeightPx} px with bleed · {ActiveBlueprint.Dpi} DPI" : string.Empty;

    // Friendly position text for the Data tab toolbar: "3 of 24".
    public string CardPositionText => Rows.Count > 0 && SelectedRow is not null
        ? $"{Rows.IndexOf(SelectedRow) + 1} of {Rows.Count}" : "No cards yet";
    /// <summary>
    /// Pluralises every count except one: 0 gives "0 cards", 1 gives "1 card".
    /// </summary>
    public string CardCountText => Rows.Count == 1 ? "1 card" : $"{Rows.Count} cards";

    /// <summary>
    /// One EditableCardRow for each DatasetRow of ActiveDataset, in the same order. A Rows index
    /// therefore equals the model row's position. InsertRow and DeleteCardRow update both lists
    /// together.
    /// </summary>
    public ObservableCollection<EditableCardRow> Rows { get; } = [];
    /// <summary>
    /// Listed topmost first: sorted by ZIndex descending, while ActiveBlueprint.Layers holds the
    /// layers bottom to top.
    /// </summary>
    public ObservableCollection<LayerBase> Layers { get; } = [];
    public ObservableCollection<Blueprint> Blueprints { get; } = [];
    /// <summary>
    /// Each tile owns its thumbnail. RebuildProofGrid and Dispose dispose them.
    /// </summary>
    public ObservableCollection<DeckProofCard> ProofCards { get; } = [];
    /// <summary>
    /// Mirrors SelectedLayer.Rules for binding. Rule commands add to and remove from both lists.
    /// </summary>
    public ObservableCollection<StyleRule> SelectedLayerRules { get; } = [];

    /// <summary>
    /// The constructor assigns a real layout and dataset before anything reads them.
    /// </summary>
    [ObservableProperty] public partial Blueprint ActiveBlueprint { get; set; } = null!;
    [ObservableProperty] public partial Dataset ActiveDataset { get; set; } = null!;
    [ObservableProperty] public partial EditableCardRow? SelectedRow { get; set; }
    [ObservableProperty] public partial Bitmap? PreviewBitmap { get; set; }
    [ObservableProperty] public partial bool ShowPrintGuides { get; set; } = true;
    [ObservableProperty] public partial bool IsDeckGridMode { get; set; }
    [ObservableProperty] public partial double CanvasZoom { get; set; } = 1.0;

    [ObservableProperty] public partial string StatusText { get; set; } = "Ready";
    [ObservableProperty] public partial CardStudio.Core.Models.PrintPreset SelectedPreset { get; set; } = CardStudio.Core.Models.PrintPreset.MpcPoker300;
    [ObservableProperty] public partial LayerBase? SelectedLayer { get; set; }
    [ObservableProperty] public partial int SelectedSampleIndex { get; set; }
    [ObservableProperty] public partial string InspectorName { get; set; } = string.Empty;
    [ObservableProperty] public partial decimal? InspectorX { get; set; } = 0m;
    [ObservableProperty] public partial decimal? InspectorY { get; set; } = 0m;
    [ObservableProperty] public partial decimal? InspectorWidth { get; set; } = 0m;
    [ObservableProperty] public partial decimal? InspectorHeight { get; set; } = 0m;
    [ObservableProperty] public partial decimal? InspectorRotation { get; set; } = 0m;
    [ObservableProperty] public partial decimal? InspectorOpacityPercent { get; set; } = 100m;
    [ObservableProperty] public partial bool InspectorBold { get; set; }
    [ObservableProperty] public partial int InspectorAlignIndex { get; set; }
    [ObservableProperty] public partial bool InspectorShowPlaceholder { get; set; } = true;
    [ObservableProperty] public partial string? InspectorFrameStyle { get; set; }
    [ObservableProperty] public partial string? InspectorIconTag { get; set; }
    [ObservableProperty] public partial string InspectorTextTemplate { get; set; } = string.Empty;
    [ObservableProperty] public partial decimal? InspectorFontSize { get; set; } = 34;
    [ObservableProperty] public partial string InspectorColorHex { get; set; } = "#FFFFFF";
    [ObservableProperty] public partial string InspectorSourceTemplate { get; set; } = string.Empty;
    [ObservableProperty] public partial string InspectorOutlineHex { get; set; } = string.Empty;
    [ObservableProperty] public partial string InspectorBindColorColumn { get; set; } = string.Empty;
    [ObservableProperty] public partial string NewRuleColumn { get; set; } = "Rarity";
    [ObservableProperty] public partial string NewRuleValue { get; set; } = "Legendary";
    [ObservableProperty] public partial string NewRuleTintHex { get; set; } = "#FFD700";

    /// <summary>
    /// Switching layouts loads that layout's own preset into the picker. Suppression keeps
    /// OnSelectedPresetChanged, which reapplies the preset and re-renders, from marking a dirty
    /// change the user did not make. If the preset object is already selected, the setter raises
    /// nothing.
    /// </summary>
    partial void OnActiveBlueprintChanged(Blueprint value)
    {
        if (value is null) return;
        _suppressDirty++;
        try { SelectedPreset = CardStudio.Core.Models.PrintPreset.GetById(value.PresetId); }
        finally { _suppressDirty--; }
        // Rebuilds the layer list; the selection moves to the new layout's top layer.
        SyncLayersFromBlueprint();
        OnPropertyChanged(nameof(BlueprintSizeText));
        RefreshPreview();
    }

    partial void OnSelectedRowChanged(EditableCardRow? value)
    {
        OnPropertyChanged(nameof(CardPositionText));
        RefreshPreview();
    }

    partial void OnShowPrintGuidesChanged(bool value) => RefreshPreview();

    /// <summary>
    /// Turning grid mode off keeps the old thumbnails until the next rebuild or until Dispose.
    /// </summary>
    partial void OnIsDeckGridModeChanged(bool value)
    {
        if (value) RebuildProofGrid();
    }

    /// <summary>
    /// The preset id is compared before ApplyPreset, so picking the preset the layout already uses
    /// does not dirty the deck. The preset is still applied in that case.
    /// </summary>
    partial void OnSelectedPresetChanged(CardStudio.Core.Models.PrintPreset value)
    {
        if (value is null || ActiveBlueprint is null) return;
        if (ActiveBlueprint.PresetId != value.Id) MarkDirty();
        ActiveBlueprint.ApplyPreset(value);
        OnPropertyChanged(nameof(BlueprintSizeText));
        RefreshPreview();
        StatusText = $"Card size: {value.Name} ({value.BleedWidthPx} × {value.BleedHeightPx} px with bleed).";
    }

    /// <summary>
    /// The rule mirror is cleared, and every selection-dependent property is raised, before the
    /// null check. That way the inspector also hides when nothing is selected.
    /// </summary>
    partial void OnSelectedLayerChanged(LayerBase? value)
    {
        SelectedLayerRules.Clear();
        foreach (var property in new[] { nameof(HasSelection), nameof(NoSelection), nameof(IsTextSelected), nameof(IsImageSelected), nameof(IsFrameSelected), nameof(IsPipsSelected), nameof(IsQrSelected), nameof(ShowTemplateField), nameof(ShowColorField), nameof(ShowSourceField), nameof(TemplateLabel), nameof(ColorLabel), nameof(SourceLabel), nameof(SelectedLayerKind) })
            OnPropertyChanged(property);

        if (value is null) { RefreshPreview(); return; }
        foreach (var rule in value.Rules) SelectedLayerRules.Add(rule);
        // Fields are filled under _loadingInspector. Each setter's Inspector*Changed handler then
        // reaches InspectorEdited and returns, instead of copying a half-filled inspector onto the
        // layer.
        _loadingInspector = true;
        try
        {
            InspectorName = value.Name;
            SyncInspectorGeometry();
            InspectorRotation = ToDecimal(value.RotationDegrees);
            // Converts opacity 0–1 to a whole percent. For example, 0.456 becomes 45.6, rounds to
            // 46 and gives 46m; out-of-range values are clamped first.
            InspectorOpacityPercent = ToDecimal(MathF.Round(Math.Clamp(value.Opacity, 0f, 1f) * 100f));
            InspectorTextTemplate = value switch { DynamicTextLayer t => t.TextTemplate, PipRepeaterLayer p => p.CountTemplate, _ => string.Empty };
            // Non-text layers show 34. ApplyInspectorToLayer uses the same default when the field
            // is empty.
            InspectorFontSize = value is DynamicTextLayer f ? ToDecimal(f.FontSize) : 34m;
            InspectorBold = value is DynamicTextLayer b && b.Bold;
            InspectorAlignIndex = value is DynamicTextLayer a ? (int)a.HorizontalAlign : 0;
            // Every layer except an image reports true. Images use their own ShowPlaceholder.
            InspectorShowPlaceholder = value is not ImageLayer ig || ig.ShowPlaceholder;
            // Each kind shows its own colour. A null tint falls back to white, or to yellow for
            // pips.
            InspectorColorHex = value switch { DynamicTextLayer t => t.TextColorHex, ShapeBadgeLayer s => s.FillHex, NineSliceFrameLayer n => n.TintHex ?? "#FFFFFF", PipRepeaterLayer p => p.TintHex ?? "#FACC15", ImageLayer i => i.TintHex ?? "#FFFFFF", _ => "#FFFFFF" };
            InspectorSourceTemplate = value switch { ImageLayer i => i.SourceTemplate, BarcodeQrLayer q => q.ValueTemplate, _ => string.Empty };
            // Non-frame layers get null. OnInspectorFrameStyleChanged ignores blank values, so
            // this does not count as an edit.
            InspectorFrameStyle = value is NineSliceFrameLayer nf ? nf.FrameSource : null!;
            InspectorIconTag = value is PipRepeaterLayer pr ? pr.IconTag : null!;
            InspectorOutlineHex = (value as DynamicTextLayer)?.OutlineHex ?? string.Empty;
            // A TintHex binding wins when a layer has both keys. Otherwise FillHex is used, or
            // nothing.
            InspectorBindColorColumn = value.DataBindings.TryGetValue("TintHex", out var tintColumn) ? tintColumn
                : value.DataBindings.TryGetValue("FillHex", out var fillColumn) ? fillColumn : string.Empty;
        }
        finally { _loadingInspector = false; }

        RefreshPreview();
    }

    /// <summary>
    /// Picking a sample replaces the whole project, with no undo, through LoadSample.
    /// </summary>
    partial void OnSelectedSampleIndexChanged(int value) => LoadSample(value);

    // ---- Property inspector: flat, multi-column field groups that edit the SelectedLayer ----
    // Every *Changed handler runs on TEXT CHANGE, not focus loss, so the preview always matches   ----
    // what the editor shows — "I typed it and the card didn't change" was a dealbreaker bug.      ----

    partial void OnInspectorNameChanged(string value) => InspectorEdited();
    partial void OnInspectorXChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorYChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorWidthChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorHeightChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorRotationChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorOpacityPercentChanged(decimal? value) => InspectorEdited();
    partial void OnInspectorBoldChanged(bool value) => InspectorEdited();
    partial void OnInspectorAlignIndexChanged(int value) => InspectorEdited();
    partial void OnInspectorShowPlaceholderChanged(bool value) => InspectorEdited();

    /// <summary>
    /// A blank style, as set when a non-frame layer is selected, is not treated as an edit.
    /// </summary>
    partial void OnInspectorFrameStyleChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) InspectorEdited();
    }

    /// <summary>
    /// As with frame styles, the blank value set for non-pip layers is ignored.
    /// </summary>
    partial void OnInspectorIconTagChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) InspectorEdited();
    }

    partial void OnInspectorTextTemplateChanged(string value) => InspectorEdited();
    partial void OnInspectorFontSizeChanged(decimal? value) => InspectorEdited();

    /// <summary>
    /// Two texts that parse to the same colour, with Transparent as the fallback for both, count as
    /// no edit. A blank old value always lets the change through.
    /// </summary>
    partial void OnInspectorColorHexChanged(string? oldValue, string newValue)
    {
        if (!string.IsNullOrWhiteSpace(oldValue)
            && AssetCache.ParseColor(oldValue, SKColors.Transparent) == AssetCache.ParseColor(newValue, SKColors.Transparent))
            return;
        InspectorEdited();
    }

    partial void OnInspectorSourceTemplateChanged(string value) => InspectorEdited();
    partial void OnInspectorOutlineHexChanged(string value) => InspectorEdited();
    partial void OnInspectorBindColorColumnChanged(string value) => InspectorEdited();

    /// <summary>
    /// Frame style names from the built-in table, sorted by key.
    /// </summary>
    public IReadOnlyList<string> FrameStyles { get; } = BuiltInFrames.All.Keys.OrderBy(k => k).ToList();
    public ObservableCollection<string> IconTags { get; } = [];
    public ObservableCollection<string> ColumnNames { get; } = [];   // live dataset headers — drive the dynamic OnBlank field pickers
    /// <summary>
    /// Filled by SyncIconsFromProject: built-in tags first, then project tags not already listed.
    /// </summary>
    public ObservableCollection<string> IconChoices { get; } = [];   // bare icon tags for the repeating-icons dropdown (no "[ ]" wrapper)
    public IReadOnlyList<string> AlignChoices { get; } = ["Left", "Center", "Right"];

    public bool HasSelection => SelectedLayer is not null;
    public bool NoSelection => SelectedLayer is null;
    public bool IsTextSelected => SelectedLayer is DynamicTextLayer;
    public bool IsImageSelected => SelectedLayer is ImageLayer;
    public bool IsFrameSelected => SelectedLayer is NineSliceFrameLayer;
    public bool IsPipsSelected => SelectedLayer is PipRepeaterLayer;
    public bool IsQrSelected => SelectedLayer is BarcodeQrLayer;

    // The inspector adapts its field labels and which fields show at all to the layer kind, rather
    // than making every editor identify the control by stale placement (FILL COLOR on a frame).
    public bool ShowTemplateField => SelectedLayer is DynamicTextLayer or PipRepeaterLayer;
    /// <summary>
    /// The colour field is hidden only for QR layers.
    /// </summary>
    public bool ShowColorField => SelectedLayer is not null and not BarcodeQrLayer;
    public bool ShowSourceField => SelectedLayer is ImageLayer or BarcodeQrLayer;
    public string TemplateLabel => SelectedLayer is PipRepeaterLayer ? "How many (number or {column})" : "Text — use {column} and [icon]";
    /// <summary>
    /// Frames, pips and pictures get "Tint"; text and shapes get their own labels.
    /// </summary>
    public string ColorLabel => SelectedLayer is DynamicTextLayer ? "Text color" : SelectedLayer is ShapeBadgeLayer ? "Fill color" : "Tint";
    public string SourceLabel => SelectedLayer is BarcodeQrLayer ? "QR code content" : "Picture file or {column}";

    /// <summary>Human kind label for the selected layer — shown next to Layer Properties.</summary>
    public string SelectedLayerKind => SelectedLayer switch
    {
        DynamicTextLayer => "TEXT", ImageLayer => "PICTURE", NineSliceFrameLayer => "FRAME",
        PipRepeaterLayer => "REPEATING ICONS", BarcodeQrLayer => "QR CODE", ShapeBadgeLayer => "SHAPE", _ => string.Empty
    };

    public IReadOnlyList<CardStudio.Core.Models.PrintPreset> Presets => CardStudio.Core.Models.PrintPreset.All;
    /// <summary>
    /// Same order as SampleProjects.All, so SelectedSampleIndex can go straight to LoadSample.
    /// </summary>
    public IReadOnlyList<string> SampleNames { get; } = SampleProjects.All.Select(s => s.Name).ToList();

    /// <summary>
    /// Uses no explicit license path.
    /// </summary>
    public MainWindowViewModel() : this(null)
    {
    }

    /// <summary>
    /// Project must be set before ActiveBlueprint. The blueprint setter runs
    /// OnActiveBlueprintChanged, and its RefreshPreview reads Project.Icons.
    /// </summary>
    internal MainWindowViewModel(string? licensePath)
    {
        _renderer = new CardRenderer();
        _repo = new ProjectRepository();
        _exporter = new DeckExporter();
        _watcher = new LiveFileWatcher();
        _license = CreateLicenseValidator(licensePath);
        // The key is checked once here. Later changes arrive only through TryActivateLicense.
        _isLicensed = _license.TryLoadValidKey(out _);

        Project = SampleProjects.All[0].Create();
        ActiveBlueprint = Project.Blueprints[0];
        ActiveDataset = Project.Datasets[0];
        // The handler posts to the UI thread, so the reload always runs there. It snapshots first,
        // so Ctrl+Z restores the rows from before the reload. It then selects the first card.
        _watcher.FileReloaded += (columns, rows) => Dispatcher.UIThread.Post(() =>
        {
            PushUndoSnapshot();
            ActiveDataset.Columns = columns;
            ActiveDataset.Rows = rows;
            SyncRowsFromDataset(0);
            StatusText = $"Live-synced {rows.Count} cards from linked spreadsheet.";
        });

        // These calls fill Blueprints, the icon lists and Rows, which the blueprint setter alone
        // does not fill.
        SyncBlueprintsFromProject();
        SyncLayersFromBlueprint();
        SyncIconsFromProject();
        SyncRowsFromDataset();
    }

    /// <summary>
    /// On failure the validator's message is returned and nothing changes. On success the computed
    /// license properties are raised by hand, because no setter backs them.
    /// </summary>
    public bool TryActivateLicense(string key, out string message)
    {
        if (!_license.TryActivate(key, out message)) return false;
        _isLicensed = true;
        OnPropertyChanged(nameof(IsTrialMode));
        OnPropertyChanged(nameof(CanActivateLicense));
        OnPropertyChanged(nameof(EditionLabel));
        OnPropertyChanged(nameof(AppTitle));
        StatusText = message;
        return true;
    }

    /// <summary>
    /// Capture, restore and layer duplication share these camelCase options, so each reads back
    /// exactly what it wrote.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Keeps the blueprint by reference and serialises its layers and the dataset's columns and
    /// rows. It also stores the selected layer id and the selected row index (-1 when no row is
    /// selected). The dataset itself is not referenced: restore writes into whatever ActiveDataset
    /// is at that time.
    /// </summary>
    private UndoState CaptureState() => new(
        ActiveBlueprint,
        JsonSerializer.Serialize(ActiveBlueprint.Layers, SnapshotJsonOptions),
        JsonSerializer.Serialize(ActiveDataset.Columns, SnapshotJsonOptions),
        JsonSerializer.Serialize(ActiveDataset.Rows.Select(r => new RowSnapshot(r.Id, r.Values)).ToList(), SnapshotJsonOptions),
        SelectedLayer?.Id,
        SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow));

    private bool RestoreState(UndoState s)
    {
        // All three parts are deserialised before the model is touched. If any comes back null,
        // the method returns false and leaves everything as it was.
        var layists = JsonSerializer.Deserialize<List<LayerBase>>(s.LayersJson, SnapshotJsonOptions);
        var cols = JsonSerializer.Deserialize<List<string>>(s.ColumnsJson, SnapshotJsonOptions);
        var rows = JsonSerializer.Deserialize<List<RowSnapshot>>(s.RowsJson, SnapshotJsonOptions);
        if (layists is null || cols is null || rows is null) return false;
        _suppressDirty++;
        try
        {
            ActiveBlueprint.Layers = layists;
            ActiveDataset.Columns = cols;
            // Rows are rebuilt with RowIndex taken from list position and with case-insensitive
            // value maps. A row restored third gets RowIndex 2.
            ActiveDataset.Rows = rows.Select((r, i) =>
                new CardStudio.Core.Models.DatasetRow { Id = r.Id, RowIndex = i,
                    Values = new Dictionary<string, string>(r.Values, StringComparer.OrdinalIgnoreCase) }).ToList();
            // The layer is reselected by id, falling back to the top layer. The row index is
            // clamped in SyncRowsFromDataset, so -1 selects the first card.
            SyncLayersFromBlueprint(s.LayerId);
            SyncRowsFromDataset(s.RowIndex);
        }
        finally { _suppressDirty--; }
        // Called after suppression is released, so every undo or redo leaves the deck dirty.
        MarkDirty();
        return true;
    }

    /// <summary>Snapshot current content onto the undo stack and clear redo. Call BEFORE mutating.</summary>
    public void PushUndoSnapshot()
    {
        // Before a layout exists there is nothing to capture.
        if (ActiveBlueprint is null) return;
        _undoStack.Add(CaptureState());
        if (_undoStack.Count > MaxUndoSteps) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        // Every snapshot also marks the deck dirty, so callers that push before mutating need not
        // do it themselves.
        MarkDirty();
    }

    [RelayCommand]
    private void Undo()
    {
        // Does nothing when the stack is empty. The snapshot is removed before RestoreState runs,
        // so if restore fails that step is gone and nothing goes onto redo.
        if (_undoStack.Count == 0 || ActiveBlueprint is null) return;
        // Back to the layout the snapshot was taken from; the current state is then captured
        // before restoring, so Redo can return to it. Redo mirrors this onto the undo stack.
        ActiveBlueprint = _undoStack[^1].Blueprint;
        // The next inspector edit or nudge starts its own undo step.
        _lastInspectorUndoLayer = null;
        var current = CaptureState();
        var state = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        if (RestoreState(state)) { _redoStack.Add(current); StatusText = "Undid the last change."; }
    }

    [RelayCommand]
    private void Redo()
    {
        // The mirror of Undo, taking from the redo stack and pushing the replaced state onto the
        // undo stack.
        if (_redoStack.Count == 0 || ActiveBlueprint is null) return;
        ActiveBlueprint = _redoStack[^1].Blueprint;
        _lastInspectorUndoLayer = null;
        var current = CaptureState();
        var state = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        if (RestoreState(state)) { _undoStack.Add(current); StatusText = "Redid the change."; }
    }

    /// <summary>Add a file-backed icon to the project icon library, then refresh the icon lists
    /// and the render.</summary>
    public void ImportCustomIcon(string filePath)
    {
        // "Fire Gem.png" becomes tag "fire_gem". A name with no stem, such as ".png", gives an
        // empty tag and the method returns.
        var tag = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant().Replace(' ', '_');
        if (string.IsNullOrWhiteSpace(tag)) return;
        // Replaces any icon with the same tag, ignoring case. This keeps tags unique for the
        // dictionaries RefreshPreview builds.
        Project.Icons.RemoveAll(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));
        Project.Icons.Add(new IconAsset { Tag = tag, FilePath = filePath });
        // Drops the cached image for that path, so re-importing a changed file renders the new
        // pixels.
        _renderer.Assets.Invalidate(filePath);
        MarkDirty();
        SyncIconsFromProject();
        RefreshPreview();
        StatusText = "Imported icon [" + tag + "] from " + Path.GetFileName(filePath);
    }

    // -------------------------- Samples & Sample Projects ------------------

    public void LoadSample(int index)
    {
        // Out-of-range indices are ignored.
        if (index < 0 || index >= SampleProjects.All.Count) return;
        // A sample has no linked spreadsheet, so watching the old one stops.
        _watcher.Stop();
        LoadProjectModel(SampleProjects.All[index].Create());
        CurrentFilePath = null;
        // Set directly: LoadProjectModel suppressed dirty-marking, and a fresh sample starts
        // clean.
        IsDirty = false;
        StatusText = "Started a new deck from the “" + SampleProjects.All[index].Name + "” template.";
    }

    // -------------------------- Canvas interaction --------------------------

    public void SyncInspectorGeometry()
    {
        if (SelectedLayer is null) return;
        // The previous flag is restored rather than cleared, because OnSelectedLayerChanged calls
        // this while the flag is already true.
        var was = _loadingInspector;
        _loadingInspector = true;
        try
        {
            InspectorX = ToDecimal(SelectedLayer.X);
            InspectorY = ToDecimal(SelectedLayer.Y);
            InspectorWidth = ToDecimal(SelectedLayer.Width);
            InspectorHeight = ToDecimal(SelectedLayer.Height);
        }
        finally { _loadingInspector = was; }
    }

    /// <summary>Safe float-to-decimal for the inspector: a pixel coordinate read from a bad project file
    /// can be Infinity or NaN, and decimal can't hold either.</summary>
    private static decimal ToDecimal(float value) => float.IsFinite(value) ? (decimal)Math.Round(value, 1) : 0m;

    /// <summary>Inspector field handlers: mark dirty + debounce undo snapshot + live-preview.</summary>
    private void InspectorEdited()
    {
        // Ignores echoes from loading and edits with no layer selected.
        if (_loadingInspector || SelectedLayer is null) return;

        var now = DateTime.UtcNow;
        // A new step starts when the layer changes or after more than 1.5 s since the previous
        // edit. The timestamp moves on every keystroke, so typing "250" quickly makes one step,
        // while a 2 s pause before the next change makes another.
        if (_lastInspectorUndoLayer != SelectedLayer.Id || (now - _lastInspectorUndo).TotalSeconds > 1.5)
            PushUndoSnapshot();
        _lastInspectorUndo = now;
        _lastInspectorUndoLayer = SelectedLayer.Id;

        // Copies every inspector field onto the layer, not only the one that changed.
        ApplyInspectorToLayer(SelectedLayer);
        RefreshPreview();
    }

    /// <summary>Re-render after a layer visibility/rule toggle that doesn't touch inspector fields.</summary>
    public void OnLayerFlagsChanged()
    {
        // Takes no undo snapshot; whatever toggled the flag has already changed the layer.
        MarkDirty();
        RefreshPreview();
    }

    public void RefreshPreview()
    {
        if (ActiveBlueprint is null) return;

        // ToDictionary needs tags that are unique ignoring case. ImportCustomIcon keeps them that
        // way by removing any existing tag first.
        var iconMapping = Project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        // The guides flag and the selected layer's id go to the renderer together with the current
        // card, or null when no card is selected.
        using var skBmp = _renderer.RenderBitmap(ActiveBlueprint, SelectedRow?.Model, iconMapping,
            ShowPrintGuides, false, null, SelectedLayer?.Id);

        // The new bitmap is published before the old one is disposed, so the view never binds to a
        // disposed bitmap.
        var oldBitmap = PreviewBitmap;
        PreviewBitmap = ToAvaloniaBitmap(skBmp);
        oldBitmap?.Dispose();

        // While the grid is shown, every preview refresh also re-renders every card.
        if (IsDeckGridMode) RebuildProofGrid();
    }

    private void RebuildProofGrid()
    {
        // Old thumbnails are disposed before the tiles are dropped.
        foreach (var tile in ProofCards) tile.Thumbnail.Dispose();
        ProofCards.Clear();

        var iconMapping = Project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        foreach (var rowVm in Rows)
        {
            // Grid tiles are rendered without print guides.
            using var skBmp = _renderer.RenderBitmap(ActiveBlueprint, rowVm.Model, iconMapping, false, true);
            // Thumbnails are 330 px wide and keep the card's aspect ratio: 822×1122 gives
            // 330×1122/822 ≈ 450.4, so 450 px. If Resize returns null, the full-size render is
            // used.
            using var thumbSk = skBmp.Resize(new SkiaSharp.SKImageInfo(330, (int)(330f * skBmp.Height / skBmp.Width), SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear));
            ProofCards.Add(new DeckProofCard(rowVm, ToAvaloniaBitmap(thumbSk ?? skBmp), rowVm.Name));
        }
    }

    /// <summary>Push the inspector fields onto the selected layer with an undo snapshot.</summary>
    [RelayCommand]
    private void ApplyInspectorChanges()
    {
        // Unlike InspectorEdited, this always pushes its own snapshot, with no throttle.
        if (SelectedLayer is null) return;
        PushUndoSnapshot();
        ApplyInspectorToLayer(SelectedLayer);
        RefreshPreview();
        StatusText = "Updated " + SelectedLayer.Name + ".";
    }

    private void ApplyInspectorToLayer(LayerBase layer)
    {
        // A blank name leaves the old name in place; other names are trimmed.
        if (!string.IsNullOrWhiteSpace(InspectorName)) layer.Name = InspectorName.Trim();
        // An empty numeric field keeps the layer's current value, rounded to one decimal by
        // ToDecimal.
        layer.X = (float)(InspectorX ?? ToDecimal(layer.X));
        layer.Y = (float)(InspectorY ?? ToDecimal(layer.Y));
        // Width and height never drop below 1.
        layer.Width = Math.Max(1, (float)(InspectorWidth ?? ToDecimal(layer.Width)));
        layer.Height = Math.Max(1, (float)(InspectorHeight ?? ToDecimal(layer.Height)));
        // An empty rotation field resets rotation to 0 rather than keeping the current value.
        layer.RotationDegrees = (float)(InspectorRotation ?? 0);
        // The percentage is converted to 0–1 and clamped. For example, 150 gives 1.5, which clamps
        // to 1.
        layer.Opacity = Math.Clamp((float)(InspectorOpacityPercent ?? 100m) / 100f, 0f, 1f);
        switch (layer)
        {
            case DynamicTextLayer t:
                t.TextTemplate = InspectorTextTemplate ?? string.Empty;
                // Font size is at least 8; an empty field gives 34.
                t.FontSize = Math.Max(8, (float)(InspectorFontSize ?? 34));
                t.Bold = InspectorBold;
                // The index is clamped to 0–2, the three entries of AlignChoices.
                t.HorizontalAlign = (HorizontalAlign)Math.Clamp(InspectorAlignIndex, 0, 2);
                t.TextColorHex = InspectorColorHex;
                t.OutlineHex = string.IsNullOrWhiteSpace(InspectorOutlineHex) ? null : InspectorOutlineHex;
                // A blank outline colour sets the width to 0. A colour keeps an existing positive
                // width or otherwise starts at 3.
                t.OutlineWidth = string.IsNullOrWhiteSpace(InspectorOutlineHex) ? 0 : (t.OutlineWidth > 0 ? t.OutlineWidth : 3);
                break;
            case ShapeBadgeLayer s: s.FillHex = InspectorColorHex; break;
            case NineSliceFrameLayer f:
                f.TintHex = InspectorColorHex;
                if (!string.IsNullOrWhiteSpace(InspectorFrameStyle)) f.FrameSource = InspectorFrameStyle;
                break;
            case ImageLayer i:
                i.SourceTemplate = InspectorSourceTemplate ?? string.Empty;
                // A blank tint is stored as null, meaning no tint.
                i.TintHex = string.IsNullOrWhiteSpace(InspectorColorHex) ? null : InspectorColorHex;
                i.ShowPlaceholder = InspectorShowPlaceholder;
                break;
            case PipRepeaterLayer p:
                p.CountTemplate = InspectorTextTemplate ?? string.Empty;
                // A blank icon choice keeps the current icon.
                if (!string.IsNullOrWhiteSpace(InspectorIconTag)) p.IconTag = InspectorIconTag;
                p.TintHex = InspectorColorHex;
                break;
            case BarcodeQrLayer q: q.ValueTemplate = InspectorSourceTemplate ?? string.Empty; break;
        }
        // One optional per-card color binding for swatch-style layers, stored in the existing map.
        if (!string.IsNullOrWhiteSpace(InspectorBindColorColumn))
        {
            // Shapes bind FillHex and every other kind binds TintHex. Setting one key leaves the
            // other untouched. An empty field removes both.
            var colorKey = layer is ShapeBadgeLayer ? "FillHex" : "TintHex";
            layer.DataBindings[colorKey] = InspectorBindColorColumn.Trim();
            return;
        }
        layer.DataBindings.Remove("FillHex");
        layer.DataBindings.Remove("TintHex");
    }

    // -------------------------- Conditional rules --------------------------

    [RelayCommand]
    private void AddConditionalRule()
    {
        // A column is required; the value may be blank.
        if (SelectedLayer is null || string.IsNullOrWhiteSpace(NewRuleColumn)) return;
        PushUndoSnapshot();
        // With the defaults the rule is named "Rarity is Legendary → #FFD700". Tint and fill get
        // the same colour, so the rule affects frames and pictures as well as shapes.
        var rule = new StyleRule
        {
            Name = $"{NewRuleColumn.Trim()} is {NewRuleValue.Trim()} → {NewRuleTintHex.Trim()}",
            When = new ConditionGroup
            {
                Clauses =
                [
                    new ConditionClause { Column = NewRuleColumn.Trim(), Operator = ConditionOperator.Equals, Value = NewRuleValue.Trim() }
                ]
            },
            Apply = new LayerOverrides
            {
                TintHex = NewRuleTintHex.Trim(),
                FillHex = NewRuleTintHex.Trim()
            }
        };
        // Added to both the model and the bound mirror.
        SelectedLayer.Rules.Add(rule);
        SelectedLayerRules.Add(rule);
        RefreshPreview();
        StatusText = "Added a rule to " + SelectedLayer.Name + ".";
    }

    [RelayCommand]
    private void RemoveRule(StyleRule? rule)
    {
        if (SelectedLayer is null || rule is null) return;
        // The rule is removed by reference from both lists.
        PushUndoSnapshot();
        SelectedLayer.Rules.Remove(rule);
        SelectedLayerRules.Remove(rule);
        RefreshPreview();
        StatusText = "Removed a rule from " + SelectedLayer.Name + ".";
    }

    // -------------------------- Layers & Blueprints --------------------------

    [RelayCommand]
    private void DuplicateSelectedLayer()
    {
        if (SelectedLayer is null) return;
        PushUndoSnapshot();
        // JSON round-trip gives a clean deep copy (including concrete subclass properties via polymorphic serialization)
        var copyJson = JsonSerializer.Serialize(SelectedLayer, SnapshotJsonOptions);
        // If deserialisation yields null, the method returns. The snapshot already pushed stays on
        // the stack.
        if (JsonSerializer.Deserialize<LayerBase>(copyJson, SnapshotJsonOptions) is not { } copy) return;
        // A fresh id lets the sync below select the copy by id instead of the original.
        copy.Id = Guid.NewGuid().ToString("N");
        // The source's name is kept because the sync below selects the copy.
        var sourceName = SelectedLayer.Name;
        copy.Name = sourceName + " copy";
        // The copy is offset 24 px right and down, and is always unlocked.
        copy.X += 24; copy.Y += 24;
        copy.IsLocked = false;
        // Inserted right after the source in the bottom-to-top list, so it draws just above the
        // original once the layers are reindexed.
        ActiveBlueprint.Layers.Insert(ActiveBlueprint.Layers.IndexOf(SelectedLayer) + 1, copy);
        ReindexAndSyncLayers(copy);
        StatusText = "Duplicated " + sourceName + ".";
    }

    // -------------------------- Direct manipulation --------------------------

    /// <summary>Move a layer by dragging it or holding an arrow key over the card.</summary>
    public void NudgeSelectedLayer(float dx, float dy)
    {
        // Locked layers do not move.
        if (SelectedLayer is null || SelectedLayer.IsLocked) return;

        // Same throttle as the inspector: one undo per drag / per arrow-key burst, not per pixel.
        var now = DateTime.UtcNow;
        if (_lastInspectorUndoLayer != SelectedLayer.Id || (now - _lastInspectorUndo).TotalSeconds > 1.5)
            PushUndoSnapshot();
        _lastInspectorUndo = now;
        _lastInspectorUndoLayer = SelectedLayer.Id;

        SelectedLayer.X += dx;
        SelectedLayer.Y += dy;
        // Refreshes the geometry fields under _loadingInspector, so they do not echo back as an
        // edit.
        SyncInspectorGeometry();
        RefreshPreview();
    }

    [RelayCommand]
    private void AddBlueprint()
    {
        // Named from the count, so two existing layouts give "Layout 3". No undo snapshot is taken
        // for a new layout.
        var blueprint = new Blueprint { Name = $"Layout {Project.Blueprints.Count + 1}", BackgroundHex = "#0F172A" };
        blueprint.ApplyPreset(SelectedPreset);
        // A new blueprint starts with one obvious frame, like the samples do.
        blueprint.Layers.Add(new NineSliceFrameLayer { Name = "Frame", X = 36, Y = 36, Width = blueprint.CutWidthPx, Height = blueprint.CutHeightPx });
        Project.Blueprints.Add(blueprint);
        Blueprints.Add(blueprint);
        // Activating the new layout runs OnActiveBlueprintChanged, which syncs its layers and
        // renders it.
        ActiveBlueprint = blueprint;
        MarkDirty();
    }

    [RelayCommand]
    private void AddLayer(string kind)
    {
        // Any kind not listed, including null, creates a shape.
        PushUndoSnapshot();
        LayerBase newLayer = kind switch
        {
            "Text" => new DynamicTextLayer { Name = "New Text", X = 80, Y = 80, Width = 500, Height = 120, TextTemplate = "{Name}" },
            "Image" => new ImageLayer { Name = "New Image", X = 80, Y = 160, Width = 500, Height = 360, SourceTemplate = "{art_path}" },
            "Frame" => new NineSliceFrameLayer { Name = "New Frame", X = 36, Y = 36, Width = 750, Height = 1050 },
            "Pips" => new PipRepeaterLayer { Name = "New Pips", X = 220, Y = 560, Width = 360, Height = 48, IconTag = "star", CountTemplate = "{Stars}" },
            "QR" => new BarcodeQrLayer { Name = "New QR", X = 650, Y = 960, Width = 80, Height = 80, ValueTemplate = "{id}" },
            _ => new ShapeBadgeLayer { Name = "New Shape", X = 100, Y = 100, Width = 200, Height = 120 }
        };
        // Places the layer on top; ReindexAndSyncLayers then renumbers everything.
        newLayer.ZIndex = ActiveBlueprint.Layers.Count;
        ActiveBlueprint.Layers.Add(newLayer);
        ReindexAndSyncLayers(newLayer);
    }

    [RelayCommand]
    private void MoveLayerUp()
    {
        if (SelectedLayer is null) return;
        var idx = ActiveBlueprint.Layers.IndexOf(SelectedLayer);
        // The list runs bottom to top, so the last layer cannot move up. Reverse(idx, 2) swaps it
        // with the next one: [A, B, C] with B at 1 becomes [A, C, B].
        if (idx < 0 || idx >= ActiveBlueprint.Layers.Count - 1) return;
        PushUndoSnapshot();
        ActiveBlueprint.Layers.Reverse(idx, 2);
        ReindexAndSyncLayers(SelectedLayer);
    }

    [RelayCommand]
    private void MoveLayerDown()
    {
        if (SelectedLayer is null) return;
        var idx = ActiveBlueprint.Layers.IndexOf(SelectedLayer);
        // The bottom layer at index 0 cannot move down; otherwise it swaps with the one below.
        if (idx <= 0) return;
        PushUndoSnapshot();
        ActiveBlueprint.Layers.Reverse(idx - 1, 2);
        ReindexAndSyncLayers(SelectedLayer);
    }

    [RelayCommand]
    private void DeleteSelectedLayer()
    {
        // Locked layers cannot be deleted. Afterwards the top layer is selected.
        if (SelectedLayer is null || SelectedLayer.IsLocked) return;
        PushUndoSnapshot();
        ActiveBlueprint.Layers.Remove(SelectedLayer);
        ReindexAndSyncLayers(null);
    }

    // -------------------------- Card rows (the Data tab toolbar) --------------------------

    [RelayCommand]
    private void AddCardRow()
    {
        PushUndoSnapshot();
        // Give every known column a value; a column-less dataset falls back to the first row's
        // keys, or just Name.
        var columns = ActiveDataset.Columns.Count > 0 ? ActiveDataset.Columns
            : ActiveDataset.Rows.FirstOrDefault()?.Values.Keys.ToList() ?? ["Name"];
        var n = NextFreeCardNumber();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
            values[column] = column.ToLowerInvariant() switch { "id" => "CARD-" + n.ToString("D3"), "name" => "New Card " + n, _ => string.Empty };
        // New cards always go to the end and become selected.
        InsertRow(ActiveDataset.Rows.Count, values);
        StatusText = "Added " + (SelectedRow?.Name ?? "a card") + ".";
    }

    [RelayCommand]
    private void DuplicateCardRow()
    {
        if (SelectedRow is null) return;
        PushUndoSnapshot();
        var values = new Dictionary<string, string>(SelectedRow.Model.Values, StringComparer.OrdinalIgnoreCase);
        // original stays null when there is no Name key, and the status text then says "the card".
        if (values.TryGetValue("Name", out var original)) values["Name"] = original + " copy";
        // Numbered from the count, not the source id. With 12 rows the copy gets "CARD-013", or the
        // next free number when a card already holds that id. The key check ignores case because
        // of the dictionary comparer.
        if (values.ContainsKey("id")) values["id"] = "CARD-" + NextFreeCardNumber().ToString("D3");
        InsertRow(Rows.IndexOf(SelectedRow) + 1, values);
        StatusText = "Duplicated " + (original ?? "the card") + ".";
    }

    /// <summary>The count plus one, or the next number after it when a card already holds that
    /// number's CARD id, as it can after a deletion.</summary>
    private int NextFreeCardNumber()
    {
        // With three rows holding CARD-001, CARD-002 and CARD-004, n starts at 4, finds it taken,
        // and returns 5.
        var n = ActiveDataset.Rows.Count + 1;
        while (ActiveDataset.Rows.Any(r => r.GetValue("id") == "CARD-" + n.ToString("D3"))) n++;
        return n;
    }

    [RelayCommand]
    private void DeleteCardRow()
    {
        if (SelectedRow is null) return;
        PushUndoSnapshot();  // Ctrl+Z brings the card back with all its values
        // The index is read before removal. Selection then moves to the card that slides into that
        // slot, or to the new last card.
        var index = Rows.IndexOf(SelectedRow);
        var name = SelectedRow.Name;
        ActiveDataset.Rows.Remove(SelectedRow.Model);
        Rows.RemoveAt(index);
        // Positions are renumbered so RowIndex matches list order again.
        for (int i = 0; i < ActiveDataset.Rows.Count; i++) ActiveDataset.Rows[i].RowIndex = i;
        SelectedRow = Rows.Count == 0 ? null : Rows[Math.Min(index, Rows.Count - 1)];
        OnRowCountChanged();
        StatusText = "Deleted " + (string.IsNullOrWhiteSpace(name) ? "the card" : name) + ". Press Ctrl+Z to bring it back.";
    }

    private void InsertRow(int index, Dictionary<string, string> values)
    {
        // Out-of-range indices are clamped: -3 inserts first, and anything past the end appends.
        index = Math.Clamp(index, 0, ActiveDataset.Rows.Count);
        var model = new CardStudio.Core.Models.DatasetRow { Values = values };
        ActiveDataset.Rows.Insert(index, model);
        for (int i = 0; i < ActiveDataset.Rows.Count; i++) ActiveDataset.Rows[i].RowIndex = i;

        // Each row reports cell edits through OnRowEdited, which dirties the deck and re-renders
        // it.
        var row = new EditableCardRow(model, OnRowEdited);
        Rows.Insert(index, row);
        SelectedRow = row;
        OnRowCountChanged();
    }

    private void OnRowEdited()
    {
        MarkDirty();
        RefreshPreview();
    }

    private void OnRowCountChanged()
    {
        OnPropertyChanged(nameof(CardCountText));
        OnPropertyChanged(nameof(CardPositionText));
        // The grid is rebuilt only while it is visible.
        if (IsDeckGridMode) RebuildProofGrid();
    }

    [RelayCommand]
    private void NextCard()
    {
        if (Rows.Count == 0) return;
        var idx = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        // Wraps from the last card to the first. With nothing selected, idx -1 selects card 0.
        SelectedRow = Rows[(idx + 1) % Rows.Count];
    }

    [RelayCommand]
    private void PreviousCard()
    {
        if (Rows.Count == 0) return;
        var idx = SelectedRow is null ? 0 : Rows.IndexOf(SelectedRow);
        // With 5 cards and card 0 selected, (0 − 1 + 5) % 5 = 4, the last card. With nothing
        // selected, the last card is chosen too.
        SelectedRow = Rows[(idx - 1 + Rows.Count) % Rows.Count];
    }

    // -------------------------- Proof grid ----------------------------------

    public void SelectProofCard(DeckProofCard card)
    {
        // Selecting the row re-renders the preview through OnSelectedRowChanged before the grid
        // closes.
        SelectedRow = card.Row;
        IsDeckGridMode = false;
    }

    // -------------------------- Persistence --------------------------

    /// <summary>Save to an explicitly chosen file (the app shell shows the native save dialog).</summary>
    public void SaveProjectToPath(string path)
    {
        // If Save throws, the path and the dirty flag stay as they were.
        _repo.Save(path, Project);
        CurrentFilePath = path;
        IsDirty = false;
        StatusText = "Saved " + Path.GetFileName(path) + " — pictures and icons are packed inside the file.";
    }

    /// <summary>Open a chosen file and resume live sync with its linked spreadsheet, if any.</summary>
    public void LoadProjectFromPath(string path)
    {
        // Loading happens before the watcher stops, so a failing load leaves the current project
        // and its sync running.
        var loaded = _repo.Load(path);
        _watcher.Stop();
        LoadProjectModel(loaded);
        // Watching resumes only when the linked file still exists on disk.
        if (!string.IsNullOrWhiteSpace(ActiveDataset.LinkedFilePath) && File.Exists(ActiveDataset.LinkedFilePath))
            _watcher.Watch(ActiveDataset.LinkedFilePath);
        CurrentFilePath = path;
        IsDirty = false;
        StatusText = "Opened " + Path.GetFileName(path) + ".";
    }

    /// <summary>Link a chosen spreadsheet and start live sync.</summary>
    public void ImportSpreadsheet(string path)
    {
        // The file is read before the snapshot, so a failed import leaves the undo stack
        // untouched.
        var (columns, rows) = SpreadsheetImporter.LoadFile(path);
        PushUndoSnapshot();
        ActiveDataset.Columns = columns;
        ActiveDataset.Rows = rows;
        ActiveDataset.LinkedFilePath = path;
        _watcher.Watch(path);
        SyncRowsFromDataset(0);
        StatusText = $"Linked {rows.Count} cards from {Path.GetFileName(path)}. Edits you save in the spreadsheet show up here automatically.";
    }

    /// <summary>Export the active dataset to a chosen CSV path without triggering a live-sync reload.</summary>
    public void ExportCsvToPath(string path)
    {
        // The write runs inside SuppressSelfWrite, so the watcher does not reload the dataset from
        // its own output.
        _watcher.SuppressSelfWrite(() => SpreadsheetImporter.SaveCsv(path, ActiveDataset));
        StatusText = "Exported CSV to " + Path.GetFileName(path);
    }

    /// <summary>Export a finished deck to <paramref name="outputDir"/>. The caller (the app shell)
    /// picked the folder with the native folder dialog — the engine never guesses it.
    /// Runs on a thread-pool thread; progress is marshaled to the UI thread through <see cref="UiProgress"/>.</summary>
    public async Task RunExportAsync(ExportTarget target, string outputDir)
    {
        StatusText = $"Exporting ({target})...";
        // When a project has more than one layout, the second becomes the back for duplex
        // printing.
        var options = new ExportOptions
        {
            Target = target,
            OutputDirectory = outputDir,
            IncludeDuplexBacks = Project.Blueprints.Count > 1,
            BackBlueprint = Project.Blueprints.Skip(1).FirstOrDefault(),
            IsTrialMode = IsTrialMode
        };
        IsExporting = true;
        ExportProgress = 0;
        try
        {
            // Reports in 0–1 are clamped and scaled to percent: 0.42 becomes 42.
            var progress = new UiProgress(value => ExportProgress = Math.Clamp(value, 0, 1) * 100);
            var result = await Task.Run(() => _exporter.Export(Project, ActiveDataset, ActiveBlueprint, options, progress));

            // These lines run only after success. If Export throws, finally clears IsExporting and
            // the exception reaches the caller.
            LastExportFolder = outputDir;
            StatusText = IsTrialMode
                ? $"Trial Exported {result.CardsExported} cards (5-card cap + watermark) -> {outputDir}"
                : $"Exported {result.CardsExported} cards -> {outputDir}";
        }
        finally { IsExporting = false; }
    }

    [RelayCommand]
    private void OpenExportFolder()
    {
        // Nothing happens unless the last export folder still exists.
        if (string.IsNullOrEmpty(LastExportFolder) || !Directory.Exists(LastExportFolder)) return;
        // Shell execution opens the folder with the operating system's file browser.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = LastExportFolder, UseShellExecute = true }); }
        catch (Exception ex) { StatusText = "Couldn’t open the folder: " + ex.Message; }
    }

    [RelayCommand]
    private async Task GenerateComfyArtAsync()
    {
        try
        {
            using var provider = new CardStudio.AI.ComfyUiArtProvider();
            // Stops early with a hint when the local generator does not answer.
            if (!await provider.IsAvailableAsync())
            {
                StatusText = "ComfyUI isn’t running at http://127.0.0.1:8188. Start ComfyUI, then try again.";
                return;
            }

            var outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CardStudio", "GeneratedArt");
            StatusText = "Generating art with your local ComfyUI...";
            var count = await provider.BatchGenerateAsync(ActiveDataset, "trading card game illustration, {Name}, {Faction} theme, {Rarity}, high detail", outputDir);
            // The provider is given ActiveDataset, so the deck is marked dirty and the preview
            // re-rendered afterwards.
            MarkDirty();
            RefreshPreview();
            StatusText = $"Generated {count} art images.";
        }
        catch (Exception ex) { StatusText = "ComfyUI art generation failed: " + ex.Message; }
    }

    // -------------------------- Internals --------------------------

    private void LoadProjectModel(CardProject loaded)
    {
        _undoStack.Clear(); _redoStack.Clear();     // undo never crosses a project boundary
        _suppressDirty++;
        try
        {
            // Empty projects get a default layout and dataset, so index 0 always exists below.
            if (loaded.Blueprints.Count == 0) loaded.Blueprints.Add(new Blueprint());
            if (loaded.Datasets.Count == 0) loaded.Datasets.Add(new Dataset());

            // Project and Blueprints are set first, because the ActiveBlueprint setter syncs
            // layers and renders against them.
            Project = loaded;
            SyncBlueprintsFromProject();
            ActiveBlueprint = Project.Blueprints[0];
            ActiveDataset = Project.Datasets[0];
            SyncLayersFromBlueprint();
            SyncIconsFromProject();
            SyncRowsFromDataset(0);
        }
        finally { _suppressDirty--; }
    }

    private void ReindexAndSyncLayers(LayerBase? selectAfter)
    {
        // ZIndex is made equal to list position, so the bottom-to-top order of Layers decides
        // drawing order.
        for (int i = 0; i < ActiveBlueprint.Layers.Count; i++) ActiveBlueprint.Layers[i].ZIndex = i;
        SyncLayersFromBlueprint(selectAfter?.Id);
        RefreshPreview();
    }

    private void SyncBlueprintsFromProject()
    {
        Blueprints.Clear();
        foreach (var b in Project.Blueprints) Blueprints.Add(b);
    }

    private void SyncIconsFromProject()
    {
        IconTags.Clear();
        IconChoices.Clear();
        // Built-ins first: they render everywhere with no file lookup.
        foreach (var k in BuiltInIcons.All.Keys.OrderBy(k => k))
        {
            // Built-in tags are shown in bracket form, for example "[star]".
            IconTags.Add("[" + k + "]");
            IconChoices.Add(k);
        }
        foreach (var i in Project.Icons.OrderBy(i => i.Tag))
        {
            // Project icons also show their file name. A tag already present as a built-in is not
            // added to IconChoices twice.
            IconTags.Add($"[{i.Tag}]  ·  {Path.GetFileName(i.FilePath)}");
            if (!IconChoices.Contains(i.Tag)) IconChoices.Add(i.Tag);
        }
    }

    private void SyncLayersFromBlueprint(string? selectLayerId = null)
    {
        Layers.Clear();
        if (ActiveBlueprint is null) return;
        // Shown topmost first.
        foreach (var layer in ActiveBlueprint.Layers.OrderByDescending(l => l.ZIndex)) Layers.Add(layer);
        // Reselects the layer by id, or else the top layer, or null when the layout is empty.
        // Setting it refills the inspector.
        SelectedLayer = Layers.FirstOrDefault(l => l.Id == selectLayerId) ?? Layers.FirstOrDefault();
    }

    private void SyncRowsFromDataset(int selectIndex = 0)
    {
        Rows.Clear();
        // The row wrappers are rebuilt from scratch, so the old wrappers no longer receive edits.
        foreach (var row in ActiveDataset.Rows) Rows.Add(new EditableCardRow(row, OnRowEdited));
        // Without a column list, fall back to the first row's keys.
        var source = ActiveDataset.Columns.Count > 0 ? ActiveDataset.Columns
            : ActiveDataset.Rows.FirstOrDefault()?.Values.Keys.ToList() ?? [];
        ColumnNames.Clear();
        foreach (var name in source) ColumnNames.Add(name);
        // Raised only after ColumnNames is refilled, so listeners see the new headers.
        DatasetColumnsChanged?.Invoke();
        // The index is clamped to the rows that exist: 10 with 4 rows selects index 3, and -1
        // selects 0.
        SelectedRow = Rows.Count == 0 ? null : Rows[Math.Clamp(selectIndex, 0, Rows.Count - 1)];
        OnPropertyChanged(nameof(CardCountText));
        OnPropertyChanged(nameof(CardPositionText));
        RefreshPreview();
    }

    /// <summary>Fires when the dataset's column list changes, so the layer inspector can refresh its
    /// OnBlank column picker without the ViewModel holding a reference to any view.</summary>
    public event Action? DatasetColumnsChanged;

    private static Bitmap ToAvaloniaBitmap(SKBitmap skBmp)
    {
        // Declares RGBA 8888 premultiplied at 96 DPI with the source row stride, matching the
        // SKImageInfo the thumbnails request.
        return new Bitmap(PixelFormat.Rgba8888, AlphaFormat.Premul,
            skBmp.GetPixels(), new Avalonia.PixelSize(skBmp.Width, skBmp.Height), new Avalonia.Vector(96, 96), skBmp.RowBytes);
    }

    /// <summary>One row’s worth of data, frozen for the undo stack.</summary>
    private sealed record RowSnapshot(string Id, Dictionary<string, string> Values);

    /// <summary>A serialized copy of the mutable project model + which layer was selected, and the layout it was taken from.</summary>
    private sealed record UndoState(Blueprint Blueprint, string LayersJson, string ColumnsJson, string RowsJson, string? LayerId, int RowIndex);

    /// <summary>IProgress implementation that marshals progress callbacks to the UI thread.</summary>
    private sealed class UiProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Export calls Report from a worker thread. Posting moves each update to the UI thread,
        /// where bound properties may be set.
        /// </summary>
        public void Report(double value) => Dispatcher.UIThread.Post(() => report(value));
    }

    /// <summary>
    /// Disposes thumbnails, the watcher, the renderer and the preview bitmap.
    /// </summary>
    public void Dispose()
    {
        foreach (var tile in ProofCards) tile.Thumbnail.Dispose();
        _watcher.Dispose();
        _renderer.Dispose();
        PreviewBitmap?.Dispose();
    }
}

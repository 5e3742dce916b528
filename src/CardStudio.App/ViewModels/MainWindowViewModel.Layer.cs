/*
 * Keeps the selected layer, the Inspector fields and the preview in step. Selecting or nudging a
 * layer copies its geometry into the Inspector under the _loadingInspector guard, and live
 * Inspector edits write back through ApplyInspectorToLayer. Layer-list commands (add, duplicate,
 * move, delete) take an undo snapshot first, edit ActiveBlueprint.Layers, then renumber ZIndex and
 * rebuild the bound Layers collection through ReindexAndSyncLayers. Nearly every path ends in
 * RefreshPreview, which renders the preview bitmap, recomputes the current card's text problems,
 * restarts the fit-check debounce and, in deck-grid mode, rebuilds the proof grid. Inspector edits
 * and arrow nudges share _lastInspectorUndo and _lastInspectorUndoLayer, so a burst of changes on
 * one layer records a single undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CardStudio.Core.Models;
using CardStudio.Rendering;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace CardStudio.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Pushes the selected layer's position and size into the Inspector fields, without treating
    /// the change as an edit.
    /// </summary>
    public void SyncInspectorGeometry()
    {
        // With no layer selected, the Inspector fields keep whatever they last held.
        if (SelectedLayer is null)
        {
            return;
        }

        // The previous flag value is restored rather than cleared. OnSelectedLayerChanged calls
        // this while it already holds _loadingInspector true, and it must stay guarded for the
        // fields it sets afterwards.
        var wasLoading = _loadingInspector;
        _loadingInspector = true;
        try
        {
            // Each setter fires an OnInspector…Changed hook that calls InspectorEdited. The raised
            // flag makes those hooks return early, so no undo snapshot is pushed and the layer
            // isn't rewritten from the rounded values.
            InspectorX = ToDecimal(SelectedLayer.X);
            InspectorY = ToDecimal(SelectedLayer.Y);
            InspectorWidth = ToDecimal(SelectedLayer.Width);
            InspectorHeight = ToDecimal(SelectedLayer.Height);
        }
        finally
        {
            _loadingInspector = wasLoading;
        }
    }

    /// <summary>
    /// Rounds to one decimal place, so 12.345f becomes 12.3m. NaN or infinity become 0, which keeps
    /// the cast to decimal from throwing.
    /// </summary>
    private static decimal ToDecimal(float value) => float.IsFinite(value) ? (decimal)Math.Round(value, 1) : 0m;

    // Applies a live Inspector edit to the selected layer; see _loadingInspector for the undo grouping.
    private void InspectorEdited()
    {
        // Returns while fields are being loaded from a layer, so only user edits reach the model.
        if (_loadingInspector || SelectedLayer is null) return;
        var now = DateTime.UtcNow;
        // A new undo step starts when the edit targets a different layer or more than 1.5 s have
        // passed since the last edit. For example, edits at 0 s, 1 s and 2.2 s on one layer form
        // one step because each gap is under 1.5 s, while a fourth edit at 4 s starts another.
        if (_lastInspectorUndoLayer != SelectedLayer.Id || (now - _lastInspectorUndo).TotalSeconds > 1.5)
        {
            PushUndoSnapshot();
        }
        // The timestamp moves on every edit, not only when a snapshot is taken, so the window
        // measures the pause since the latest edit rather than since the step began.
        _lastInspectorUndo = now; _lastInspectorUndoLayer = SelectedLayer.Id;
        ApplyInspectorToLayer(SelectedLayer);
        RefreshPreview();
    }

    /// <summary>
    /// Marks the project dirty and re-renders without pushing an undo snapshot.
    /// </summary>
    public void OnLayerFlagsChanged()
    {
        MarkDirty();
        RefreshPreview();
    }

    /// <summary>Re-renders the single-card preview bitmap and the current card's text-fit warnings.</summary>
    public void RefreshPreview()
    {
        // With no layout there is nothing to render, and the problem list and proof grid are left
        // as they are.
        if (ActiveBlueprint is null)
        {
            return;
        }

        // The icon lookup is rebuilt on every render, keyed case-insensitively by tag.
        var icons = Project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        // Renders the selected card, or the layout with no row when none is selected, honouring
        // ShowPrintGuides and passing the selected layer's id to the renderer.
        using var bmp = _renderer.RenderBitmap(ActiveBlueprint, SelectedRow?.Model, icons, ShowPrintGuides, false, null, SelectedLayer?.Id);
        // The view is switched to the new image before the old one is released.
        var previous = PreviewBitmap;
        PreviewBitmap = ToAvaloniaBitmap(bmp);
        previous?.Dispose();
        // No selected row gives an empty problem list.
        _currentCardProblems = SelectedRow is null ? [] : _renderer.FindTextProblems(ActiveBlueprint, SelectedRow.Model, icons);
        // Both properties are computed from _currentCardProblems rather than stored, so their
        // change notices must be raised by hand.
        OnPropertyChanged(nameof(CurrentCardHasProblem));
        OnPropertyChanged(nameof(CurrentCardProblemText));
        // Restarts the 400 ms debounce, so the whole-deck check runs once edits pause.
        ScheduleFitCheck();
        if (IsDeckGridMode)
        {
            // The grid is only rebuilt while it is showing. OnIsDeckGridModeChanged rebuilds it
            // when the grid is switched on.
            RebuildProofGrid();
        }
    }

    private void RebuildProofGrid()
    {
        // Thumbnails are disposed before the collection is cleared, because ProofCards is where
        // this code keeps them.
        foreach (var card in ProofCards)
        {
            card.Thumbnail.Dispose();
        }

        ProofCards.Clear();
        var icons = Project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        // Every row is rendered at full size and then scaled down, so a rebuild's cost grows with
        // the number of cards.
        foreach (var row in Rows)
        {
            using var full = _renderer.RenderBitmap(ActiveBlueprint, row.Model, icons, false, true, null, null);
            // Thumbnails are 330 px wide, and the height keeps the render's aspect ratio; a
            // 825×1125 render gives 330×450.
            using var thumb = full.Resize(
                new SKImageInfo(330, (int)(330f * full.Height / full.Width), SKColorType.Rgba8888, SKAlphaType.Premul),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            var hasProblem = _renderer.FindTextProblems(ActiveBlueprint, row.Model, icons).Count > 0;
            // If Resize returns null, the full-size render is converted instead.
            ProofCards.Add(new DeckProofCard(row, ToAvaloniaBitmap(thumb ?? full), row.Name, hasProblem));
        }
    }

    [RelayCommand]
    private void ApplyInspectorChanges()
    {
        if (SelectedLayer is null)
        {
            return;
        }

        // Unlike live edits, the Apply command always takes its own undo step.
        PushUndoSnapshot();
        ApplyInspectorToLayer(SelectedLayer);
        // Rebuilt so that the Layers list shows a new name.
        SyncLayersFromBlueprint(SelectedLayer.Id);
        RefreshPreview();
        StatusText = $"Updated {SelectedLayer.Name}.";
    }

    private void ApplyInspectorToLayer(LayerBase layer)
    {
        // A blank name is ignored, so a layer never ends up unnamed.
        if (!string.IsNullOrWhiteSpace(InspectorName))
        {
            layer.Name = InspectorName.Trim();
        }

        // A cleared (null) field keeps the layer's current value, passed through ToDecimal, which
        // turns NaN into 0.
        layer.X = (float)(InspectorX ?? ToDecimal(layer.X));
        layer.Y = (float)(InspectorY ?? ToDecimal(layer.Y));
        // Width and height are floored at 1 px, so entering 0 gives 1.
        layer.Width = Math.Max(1f, (float)(InspectorWidth ?? ToDecimal(layer.Width)));
        layer.Height = Math.Max(1f, (float)(InspectorHeight ?? ToDecimal(layer.Height)));
        // Unlike position, a cleared rotation resets to 0 and a cleared opacity to 100 %.
        layer.RotationDegrees = (float)(InspectorRotation ?? 0m);
        // The percentage is converted to 0–1 and clamped: 150 gives 1 and -20 gives 0.
        layer.Opacity = Math.Clamp((float)(InspectorOpacityPercent ?? 100m) / 100f, 0f, 1f);

        // The shared Inspector fields are mapped per layer kind, and only the properties that kind
        // has are written. A kind not listed here keeps its own settings.
        switch (layer)
        {
            case DynamicTextLayer text:
                text.TextTemplate = InspectorTextTemplate ?? string.Empty;
                // Font size is floored at 8, and a cleared field falls back to 34.
                text.FontSize = Math.Max(8f, (float)(InspectorFontSize ?? 34m));
                text.Bold = InspectorBold;
                // The index is clamped into the three alignments Left, Center and Right.
                text.HorizontalAlign = (HorizontalAlign)Math.Clamp(InspectorAlignIndex, 0, 2);
                text.TextColorHex = InspectorColorHex;
                text.OutlineHex = string.IsNullOrWhiteSpace(InspectorOutlineHex) ? null : InspectorOutlineHex;
                // Clearing the outline color sets the width to 0. Setting a color keeps an
                // existing positive width, or starts at 3.
                text.OutlineWidth = string.IsNullOrWhiteSpace(InspectorOutlineHex) ? 0f : text.OutlineWidth > 0f ? text.OutlineWidth : 3f;
                break;
            case ShapeBadgeLayer shape:
                shape.FillHex = InspectorColorHex;
                break;
            case NineSliceFrameLayer frame:
                frame.TintHex = InspectorColorHex;
                // A blank frame style leaves FrameSource unchanged.
                if (!string.IsNullOrWhiteSpace(InspectorFrameStyle))
                {
                    frame.FrameSource = InspectorFrameStyle;
                }
                break;
            case ImageLayer image:
                image.SourceTemplate = InspectorSourceTemplate ?? string.Empty;
                // An empty color means the image has no tint.
                image.TintHex = string.IsNullOrWhiteSpace(InspectorColorHex) ? null : InspectorColorHex;
                image.ShowPlaceholder = InspectorShowPlaceholder;
                break;
            case PipRepeaterLayer pips:
                // Repeating-icon layers take their count from the text template field.
                pips.CountTemplate = InspectorTextTemplate ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(InspectorIconTag))
                {
                    pips.IconTag = InspectorIconTag;
                }
                pips.TintHex = InspectorColorHex;
                break;
            case BarcodeQrLayer qr:
                qr.ValueTemplate = InspectorSourceTemplate ?? string.Empty;
                break;
        }

        // The column name is stored under FillHex for shapes and under TintHex for every other
        // kind, text layers included. For example, a shape bound to Rarity gets
        // DataBindings["FillHex"] = "Rarity".
        if (!string.IsNullOrWhiteSpace(InspectorBindColorColumn))
        {
            var property = layer is ShapeBadgeLayer ? "FillHex" : "TintHex";
            layer.DataBindings[property] = InspectorBindColorColumn.Trim();
            return;
        }

        // An empty binding field removes both keys, so clearing it drops the binding whichever key
        // it used.
        layer.DataBindings.Remove("FillHex");
        layer.DataBindings.Remove("TintHex");
    }

    [RelayCommand]
    private void AddConditionalRule()
    {
        // A rule needs a selected layer and a column; the value and the color may be blank.
        if (SelectedLayer is null || string.IsNullOrWhiteSpace(NewRuleColumn))
        {
            return;
        }

        PushUndoSnapshot();
        // Builds a single Equals clause on the trimmed column and value, and sets both TintHex and
        // FillHex to the chosen color. With the form defaults the rule is named "Rarity is
        // Legendary → #FFD700".
        var rule = new StyleRule
        {
            Name = $"{NewRuleColumn.Trim()} is {NewRuleValue.Trim()} → {NewRuleTintHex.Trim()}",
            When = new ConditionGroup
            {
                Clauses = [new ConditionClause { Column = NewRuleColumn.Trim(), Operator = ConditionOperator.Equals, Value = NewRuleValue.Trim() }],
            },
            Apply = new LayerOverrides { TintHex = NewRuleTintHex.Trim(), FillHex = NewRuleTintHex.Trim() },
        };
        // The model's Rules list and the bound SelectedLayerRules collection are updated
        // separately and must stay in step.
        SelectedLayer.Rules.Add(rule);
        SelectedLayerRules.Add(rule);
        RefreshPreview();
        StatusText = $"Added a rule to {SelectedLayer.Name}.";
    }

    [RelayCommand]
    private void RemoveRule(StyleRule? rule)
    {
        if (SelectedLayer is null || rule is null)
        {
            return;
        }

        PushUndoSnapshot();
        // The rule is removed by reference from both lists.
        SelectedLayer.Rules.Remove(rule);
        SelectedLayerRules.Remove(rule);
        RefreshPreview();
        StatusText = $"Removed a rule from {SelectedLayer.Name}.";
    }

    /// <summary>Arrow-key nudges on the same layer within 1.5 seconds of each other share one
    /// undo step — same idea as typing (see <see cref="InspectorEdited"/>).</summary>
    public void NudgeSelectedLayer(float dx, float dy)
    {
        // Locked layers ignore nudges.
        if (SelectedLayer is null || SelectedLayer.IsLocked)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Uses the same timestamp and layer fields as InspectorEdited, so a nudge followed by
        // typing on the same layer within 1.5 s is also one undo step.
        if (_lastInspectorUndoLayer != SelectedLayer.Id || (now - _lastInspectorUndo).TotalSeconds > 1.5)
        {
            PushUndoSnapshot();
        }

        _lastInspectorUndo = now; _lastInspectorUndoLayer = SelectedLayer.Id;
        SelectedLayer.X += dx;
        SelectedLayer.Y += dy;
        // Geometry is copied back under the loading guard, so the Inspector shows the new position
        // without triggering InspectorEdited.
        SyncInspectorGeometry();
        RefreshPreview();
    }

    [RelayCommand]
    private void AddBlueprint()
    {
        // New layouts are named by count, so the third gets "Layout 3".
        var blueprint = new Blueprint
        {
            Name = $"Layout {Project.Blueprints.Count + 1}",
            BackgroundHex = "#0F172A",
        };
        // The preset is applied before the frame is built, so the frame's size comes from the
        // preset's cut size.
        blueprint.ApplyPreset(SelectedPreset);
        blueprint.Layers.Add(new NineSliceFrameLayer
        {
            Name = "Frame",
            X = 36,
            Y = 36,
            Width = blueprint.CutWidthPx,
            Height = blueprint.CutHeightPx,
        });
        // The layout is added to both the project model and the bound Blueprints collection.
        // Setting ActiveBlueprint then runs OnActiveBlueprintChanged, which syncs the preset, the
        // layers and the preview.
        Project.Blueprints.Add(blueprint);
        Blueprints.Add(blueprint);
        ActiveBlueprint = blueprint;
        MarkDirty();
    }

    [RelayCommand]
    private void AddLayer(string kind)
    {
        PushUndoSnapshot();
        // Any kind string not listed, including null, creates a shape.
        LayerBase layer = kind switch
        {
            "Text" => new DynamicTextLayer { Name = "New Text", X = 80, Y = 80, Width = 500, Height = 120, TextTemplate = "{Name}" },
            "Image" => new ImageLayer { Name = "New Image", X = 80, Y = 160, Width = 500, Height = 360, SourceTemplate = "{art_path}" },
            "Frame" => new NineSliceFrameLayer { Name = "New Frame", X = 36, Y = 36, Width = 750, Height = 1050 },
            "Pips" => new PipRepeaterLayer { Name = "New Pips", X = 220, Y = 560, Width = 360, Height = 48, IconTag = "star", CountTemplate = "{Stars}" },
            "QR" => new BarcodeQrLayer { Name = "New QR", X = 650, Y = 960, Width = 80, Height = 80, ValueTemplate = "{id}" },
            _ => new ShapeBadgeLayer { Name = "New Shape", X = 100, Y = 100, Width = 200, Height = 120 },
        };
        // The new layer goes on top: its ZIndex equals the old count, and ReindexAndSyncLayers
        // renumbers every layer anyway.
        layer.ZIndex = ActiveBlueprint.Layers.Count;
        ActiveBlueprint.Layers.Add(layer);
        ReindexAndSyncLayers(layer);
    }

    [RelayCommand]
    private void DuplicateSelectedLayer()
    {
        if (SelectedLayer is null)
        {
            return;
        }
        PushUndoSnapshot();
        // A JSON round trip with the snapshot options gives a copy that shares no objects with the
        // source.
        var copy = JsonSerializer.Deserialize<LayerBase>(JsonSerializer.Serialize(SelectedLayer, SnapshotJsonOptions), SnapshotJsonOptions);
        if (copy is null)
        {
            return;
        }
        // The copy needs a fresh id, or selecting by id could land on the source.
        copy.Id = Guid.NewGuid().ToString("N");
        // The source's name is kept because the sync below selects the copy.
        var sourceName = SelectedLayer.Name;
        copy.Name = $"{sourceName} copy";
        // The copy is offset 24 px right and down, so it doesn't sit exactly on the source.
        copy.X += 24;
        copy.Y += 24;
        // The copy is unlocked even if the source was locked.
        copy.IsLocked = false;
        // Inserted just after the source, which puts it one step above the source once ZIndex is
        // renumbered.
        ActiveBlueprint.Layers.Insert(ActiveBlueprint.Layers.IndexOf(SelectedLayer) + 1, copy);
        ReindexAndSyncLayers(copy);
        StatusText = $"Duplicated {sourceName}.";
    }

    [RelayCommand]
    private void MoveLayerUp()
    {
        if (SelectedLayer is null)
        {
            return;
        }
        // Layers is ordered bottom to top, so moving up means swapping with the next element. The
        // layer at the last index is already on top and can't move.
        var index = ActiveBlueprint.Layers.IndexOf(SelectedLayer);
        if (index < 0 || index >= ActiveBlueprint.Layers.Count - 1)
        {
            return;
        }
        PushUndoSnapshot();
        // Reversing two elements swaps the layer with its neighbour; at index 2, elements 2 and 3
        // trade places.
        ActiveBlueprint.Layers.Reverse(index, 2);
        ReindexAndSyncLayers(SelectedLayer);
    }

    [RelayCommand]
    private void MoveLayerDown()
    {
        if (SelectedLayer is null)
        {
            return;
        }
        var index = ActiveBlueprint.Layers.IndexOf(SelectedLayer);
        // The bottom layer at index 0 can't move down.
        if (index <= 0)
        {
            return;
        }
        PushUndoSnapshot();
        // Swaps with the element below; at index 2, elements 1 and 2 trade places.
        ActiveBlueprint.Layers.Reverse(index - 1, 2);
        ReindexAndSyncLayers(SelectedLayer);
    }

    [RelayCommand]
    private void DeleteSelectedLayer()
    {
        // Locked layers can't be deleted.
        if (SelectedLayer is null || SelectedLayer.IsLocked)
        {
            return;
        }
        PushUndoSnapshot();
        ActiveBlueprint.Layers.Remove(SelectedLayer);
        // No layer id is passed, so the topmost remaining layer is selected after the rebuild.
        ReindexAndSyncLayers();
    }

    /// <summary>
    /// Re-indexes and re-syncs; <paramref name="selectAfter"/> is what the layer list selects once
    /// the collection is repopulated.
    /// </summary>
    private void ReindexAndSyncLayers(LayerBase? selectAfter = null)
    {
        // ZIndex is renumbered to match list position, so the two orders always agree.
        for (var i = 0; i < ActiveBlueprint.Layers.Count; i++)
        {
            ActiveBlueprint.Layers[i].ZIndex = i;
        }
        SyncLayersFromBlueprint(selectAfter?.Id);
        RefreshPreview();
    }

    private void SyncBlueprintsFromProject()
    {
        Blueprints.Clear();
        foreach (var blueprint in Project.Blueprints)
        {
            Blueprints.Add(blueprint);
        }
    }

    private void SyncLayersFromBlueprint(string? selectLayerId = null)
    {
        // The list is cleared first, so a null layout leaves it empty.
        Layers.Clear();
        if (ActiveBlueprint is null)
        {
            return;
        }

        // The panel lists the topmost layer first, the reverse of the blueprint's bottom-to-top
        // order.
        foreach (var layer in ActiveBlueprint.Layers.OrderByDescending(l => l.ZIndex))
        {
            Layers.Add(layer);
        }

        // Falls back to the topmost layer when the id is null or no longer present. Setting
        // SelectedLayer reloads the Inspector through OnSelectedLayerChanged.
        SelectedLayer = Layers.FirstOrDefault(l => l.Id == selectLayerId) ?? Layers.FirstOrDefault();
    }

    private void SyncRowsFromDataset(int selectIndex = 0)
    {
        Rows.Clear();
        foreach (var row in ActiveDataset.Rows)
        {
            // Each row is wrapped with OnRowEdited, so cell edits mark the project dirty and
            // refresh the preview.
            Rows.Add(new EditableCardRow(row, OnRowEdited));
        }
        // The dataset's own column order first; otherwise the first row's keys.
        List<string> columns = ActiveDataset.Columns.Count > 0
            ? ActiveDataset.Columns
            : ActiveDataset.Rows.FirstOrDefault()?.Values.Keys.ToList() ?? [];
        ColumnNames.Clear();
        foreach (var column in columns)
        {
            ColumnNames.Add(column);
        }
        // Listeners are notified only after ColumnNames has been rebuilt.
        DatasetColumnsChanged?.Invoke();
        // The requested index is clamped, so 7 with 5 rows selects the last row; an empty dataset
        // clears the selection.
        SelectedRow = Rows.Count == 0 ? null : Rows[Math.Clamp(selectIndex, 0, Rows.Count - 1)];
        OnPropertyChanged(nameof(CardCountText));
        OnPropertyChanged(nameof(CardPositionText));
        // Called explicitly so the preview refreshes even when the selection stays null and no
        // change hook runs.
        RefreshPreview();
    }

    /// <summary>
    /// Copies an already-rendered SKBitmap's pixels into an Avalonia Bitmap; passing RowBytes keeps
    /// the stride right.
    /// </summary>
    private static Bitmap ToAvaloniaBitmap(SKBitmap skBmp) => new(
        Avalonia.Platform.PixelFormat.Rgba8888,
        Avalonia.Platform.AlphaFormat.Premul,
        skBmp.GetPixels(),
        new Avalonia.PixelSize(skBmp.Width, skBmp.Height),
        new Avalonia.Vector(96, 96),
        skBmp.RowBytes);
}

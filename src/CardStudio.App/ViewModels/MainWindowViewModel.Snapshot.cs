using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CardStudio.Core.Models;
using CommunityToolkit.Mvvm.Input;

namespace CardStudio.App.ViewModels;

/// <summary>
/// Undo and redo. Each change records a complete snapshot of the layout and dataset, and the two
/// stacks walk it back and forward. Kept in its own file because it is just the undo machinery.
/// </summary>
public partial class MainWindowViewModel
{
    // The cap keeps the copies from growing without bound.
    private const int MaxUndoSteps = 100;
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly List<UndoState> _undoStack = [];
    private readonly List<UndoState> _redoStack = [];

    /// <summary>
    /// Stores the current layout, dataset, rows and selection before a change, and clears Redo: once you
    /// make a new edit there is no future to redo back to.
    /// </summary>
    public void PushUndoSnapshot()
    {
        // CaptureState dereferences ActiveBlueprint, so with no layout nothing is recorded and the
        // project is not marked dirty either.
        if (ActiveBlueprint is null)
        {
            return;
        }

        _undoStack.Add(CaptureState());

        // Drop the oldest rather than refusing, because the recent past is what you actually undo.
        if (_undoStack.Count > MaxUndoSteps)
        {
            _undoStack.RemoveAt(0);
        }

        _redoStack.Clear();
        MarkDirty();
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undoStack.Count == 0 || ActiveBlueprint is null)
        {
            return;
        }

        // Back to the layout the snapshot was taken from, then capture the state being left before
        // restoring, so it can go onto the opposite stack.
        var previous = _undoStack[^1];
        ActiveBlueprint = previous.Blueprint;
        // The next Inspector edit or nudge starts its own undo step.
        _lastInspectorUndoLayer = null;
        var current = CaptureState();
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // A snapshot that fails to restore has already been popped, so it is dropped and nothing
        // goes onto Redo.
        if (RestoreState(previous))
        {
            _redoStack.Add(current);
            StatusText = "Undid the last change.";
        }
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redoStack.Count == 0 || ActiveBlueprint is null)
        {
            return;
        }

        var next = _redoStack[^1];
        ActiveBlueprint = next.Blueprint;
        _lastInspectorUndoLayer = null;
        var current = CaptureState();
        _redoStack.RemoveAt(_redoStack.Count - 1);
        if (RestoreState(next))
        {
            _undoStack.Add(current);
            StatusText = "Redid the change.";
        }
    }

    // A row's id and cell values, as stored in a snapshot.
    private sealed record RowSnapshot(string Id, Dictionary<string, string> Values);

    // The whole state is serialized rather than held as live references, because a snapshot is
    // only useful if it still reflects what was there when it was taken; only the layout it belongs
    // to is kept by reference.
    private sealed record UndoState(Blueprint Blueprint, string LayersJson, string ColumnsJson, string RowsJson, string? LayerId, int RowIndex, string PresetId);

    private UndoState CaptureState()
        => new(ActiveBlueprint, JsonSerializer.Serialize(ActiveBlueprint.Layers, SnapshotJsonOptions),
               JsonSerializer.Serialize(ActiveDataset.Columns, SnapshotJsonOptions),
               JsonSerializer.Serialize(ActiveDataset.Rows.Select(r => new RowSnapshot(r.Id, r.Values)).ToList(), SnapshotJsonOptions),
               SelectedLayer?.Id,
               SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow),
               ActiveBlueprint.PresetId);

    // False if the snapshot didn't deserialize, which leaves the live objects alone instead of half-restored.
    private bool RestoreState(UndoState state)
    {
        var layers = JsonSerializer.Deserialize<List<LayerBase>>(state.LayersJson, SnapshotJsonOptions);
        var columns = JsonSerializer.Deserialize<List<string>>(state.ColumnsJson, SnapshotJsonOptions);
        var rows = JsonSerializer.Deserialize<List<RowSnapshot>>(state.RowsJson, SnapshotJsonOptions);
        if (layers is null || columns is null || rows is null)
        {
            return false;
        }

        // Restoring isn't an edit, so the syncs below mustn't mark the project dirty on their own.
        _suppressDirty++;
        try
        {
            if (state.PresetId != ActiveBlueprint.PresetId)
            {
                var preset = PrintPreset.GetById(state.PresetId);
                ActiveBlueprint.ApplyPreset(preset); // carries the card size back too, not just the crops
                // The flag stops OnSelectedPresetChanged from rescaling the restored layout a
                // second time and pushing a new snapshot.
                _syncingPreset = true;
                try { SelectedPreset = preset; } finally { _syncingPreset = false; }
                OnPropertyChanged(nameof(BlueprintSizeText));
            }

            ActiveBlueprint.Layers = layers;
            ActiveDataset.Columns = columns;
            // RowIndex is renumbered from list order, and each Values dictionary gets the
            // case-insensitive comparer again, because a dictionary rebuilt from JSON uses the
            // default ordinal one.
            ActiveDataset.Rows = [.. rows.Select((r, i) => new DatasetRow { Id = r.Id, RowIndex = i, Values = new Dictionary<string, string>(r.Values, System.StringComparer.OrdinalIgnoreCase) })];
            SyncLayersFromBlueprint(state.LayerId);
            SyncRowsFromDataset(state.RowIndex);
        }
        finally
        {
            _suppressDirty--;
        }

        // One dirty mark for the whole restore, outside the suppression: the result still differs
        // from what was saved.
        MarkDirty();
        return true;
    }
}

/*
 * Lets a grid edit one DatasetRow's values in place. Each property reads a column through the
 * model's GetValue with an empty-string fallback argument, and writes straight into the model's
 * Values under a fixed key. Every setter then raises a change notification and invokes the
 * constructor's callback, so the owner hears of each edit only after the model holds the new
 * value.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CardStudio.Core.Models;

namespace CardStudio.App.ViewModels;

/// <summary>
/// Read-write wrapper around a <see cref="DatasetRow"/> so the dataset grid can be edited in place.
/// Common columns get dedicated properties; every other column uses the indexer.
/// </summary>
public sealed class EditableCardRow : ObservableObject
{
    private readonly DatasetRow _model;
    /// <summary>
    /// Invoked after every write, whether through the indexer or a named property. It is never
    /// called on reads.
    /// </summary>
    private readonly Action _onChanged;

    public EditableCardRow(DatasetRow model, Action onChanged)
    {
        _model = model;
        _onChanged = onChanged;
    }

    public DatasetRow Model => _model;

    /// <summary>Named column accessor.</summary>
    public string this[string column]
    {
        get => _model.GetValue(column, "");
        set
        {
            _model.Values[column] = value;
            // "Item[]" tells bindings that any indexer value may have changed. Name is raised as
            // well, so that a write to the "Name" column through the indexer also refreshes a
            // bound Name cell.
            OnPropertyChanged("Item[]");
            OnPropertyChanged(nameof(Name));
            _onChanged();
        }
    }

    public string Name
    {
        get => _model.GetValue("Name", "");
        set { _model.Values["Name"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Cost
    {
        get => _model.GetValue("Cost", "");
        set { _model.Values["Cost"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Faction
    {
        get => _model.GetValue("Faction", "");
        set { _model.Values["Faction"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Rarity
    {
        get => _model.GetValue("Rarity", "");
        set { _model.Values["Rarity"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Stars
    {
        get => _model.GetValue("Stars", "");
        set { _model.Values["Stars"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Dmg
    {
        // The key here is lowercase "dmg", as are block, back_template and art_path below. An
        // indexer caller must use those exact strings to reach the same values.
        get => _model.GetValue("dmg", "");
        set { _model.Values["dmg"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Block
    {
        get => _model.GetValue("block", "");
        set { _model.Values["block"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string Effect
    {
        get => _model.GetValue("Effect", "");
        set { _model.Values["Effect"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string BackTemplate
    {
        get => _model.GetValue("back_template", "");
        set { _model.Values["back_template"] = value; OnPropertyChanged(); _onChanged(); }
    }

    public string ArtPath
    {
        get => _model.GetValue("art_path", "");
        set { _model.Values["art_path"] = value; OnPropertyChanged(); _onChanged(); }
    }
}

/*
 * Lets the editor read and write a DatasetRow's cells either by column name or through named
 * properties for the common columns, writing each change straight into the row's Values
 * dictionary. Reads go through GetValue with an empty-string fallback, so a missing column shows
 * as "". Every setter first raises change notification and then calls the callback given to the
 * constructor, so the owner hears of each edit once bindings have been told.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CardStudio.Core.Models;

namespace CardStudio.App.ViewModels;

/// <summary>
/// A dataset row exposed for editing: every cell is available by column name,
/// and the well-known ones are strongly named. Every change is reported
/// through the supplied callback.
/// </summary>
public sealed class EditableCardRow : ObservableObject
{
    private readonly DatasetRow _model;
    private readonly Action _onChanged;

    public EditableCardRow(DatasetRow model, Action onChanged)
    {
        _model = model;
        _onChanged = onChanged;
    }

    public DatasetRow Model => _model;

    public string this[string column]
    {
        get => _model.GetValue(column, "");
        // "Item[]" refreshes bindings on any column, and Name is also raised so that writing the
        // "Name" column through the indexer still updates anything bound to the Name property.
        set { _model.Values[column] = value; OnPropertyChanged("Item[]"); OnPropertyChanged(nameof(Name)); _onChanged(); }
    }

    public string Name { get => _model.GetValue("Name", ""); set { _model.Values["Name"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Cost { get => _model.GetValue("Cost", ""); set { _model.Values["Cost"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Faction { get => _model.GetValue("Faction", ""); set { _model.Values["Faction"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Rarity { get => _model.GetValue("Rarity", ""); set { _model.Values["Rarity"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Stars { get => _model.GetValue("Stars", ""); set { _model.Values["Stars"] = value; OnPropertyChanged(); _onChanged(); } }
    /// <summary>
    /// From here on the column keys do not match the property names: Dmg reads "dmg", Block
    /// "block", BackTemplate "back_template" and ArtPath "art_path".
    /// </summary>
    public string Dmg { get => _model.GetValue("dmg", ""); set { _model.Values["dmg"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Block { get => _model.GetValue("block", ""); set { _model.Values["block"] = value; OnPropertyChanged(); _onChanged(); } }
    public string Effect { get => _model.GetValue("Effect", ""); set { _model.Values["Effect"] = value; OnPropertyChanged(); _onChanged(); } }
    public string BackTemplate { get => _model.GetValue("back_template", ""); set { _model.Values["back_template"] = value; OnPropertyChanged(); _onChanged(); } }
    public string ArtPath { get => _model.GetValue("art_path", ""); set { _model.Values["art_path"] = value; OnPropertyChanged(); _onChanged(); } }
}

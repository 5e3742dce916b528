/*
 * Checks deck-level workflows of the main window: the quick-start wizard, the templates menu,
 * saving and reopening, unsaved-changes guards, spreadsheet import, live reload and export,
 * clipboard paste, grid editing, card commands and art matching. Each test opens a fresh window
 * over its own TempFolder with TestApp.Open. Dialogs are found with Dialog<T> and their buttons
 * pressed by caption with Click. The deck that Open provides holds ten cards, so counts start at
 * 10 and grow to 11 or 12 after additions.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using CardStudio.App.Views;
using CardStudio.Core.Models;
using CardStudio.Data;
using CardStudio.Tests.Data;
using SkiaSharp;
using static CardStudio.Tests.Ui.TestApp;

namespace CardStudio.Tests.Ui;

/// <summary>The main window's decks, files, data and art.</summary>
public class DeckJobTests
{
    /// <summary>
    /// Writes a 40 x 40 solid-colour PNG to stand in for card art.
    /// </summary>
    private static void WritePng(string path, SKColor color)
    {
        using var bitmap = new SKBitmap(40, 40);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    [AvaloniaFact]
    public void QuickStartMakesADeckFromTheWizardsChoices()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);

        // The returned task is discarded: the wizard stays open until a button is clicked, and
        // Dialog then locates the open window.
        _ = window.ShowQuickStartAsync();
        var wizard = Dialog<QuickStartWindow>(window);
        // Wizard controls are picked by type and position, so reordering them in the view changes
        // what this test sets.
        wizard.GetLogicalDescendants().OfType<RadioButton>().ElementAt(2).IsChecked = true;
        wizard.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = PrintPreset.SquareTile70;
        // Each line of the text becomes one card, in order.
        wizard.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Fireball\nHealing Potion";
        Click(wizard, "Create my deck");

        Assert.Equal(["Fireball", "Healing Potion"], vm.Rows.Select(r => r.Name));
        Assert.Equal(PrintPreset.SquareTile70.BleedWidthPx, vm.ActiveBlueprint.BleedWidthPx);
        Assert.Equal(PrintPreset.SquareTile70.Id, vm.SelectedPreset.Id);
        // A deck made by the wizard starts out as unsaved.
        Assert.True(vm.IsDirty);

        // The example cards: no unsaved-changes question is asked for a clean deck.
        vm.IsDirty = false;
        _ = window.ShowQuickStartAsync();
        Click(Dialog<QuickStartWindow>(window), "Just show me the example cards");
        // The example deck replaces the cards with ten rows and stays clean, with no question
        // asked.
        Assert.Equal(10, vm.Rows.Count);
        Assert.False(vm.IsDirty);
    }

    [AvaloniaFact]
    public void TemplatesMenuLoadsASampleAfterTheUnsavedChangesQuestion()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // The templates button carries its menu as a MenuFlyout, and the test raises Click on a
        // menu item directly.
        var menu = (MenuFlyout)window.FindControl<Button>("TemplatesButton")!.Flyout!;
        var fantasy = menu.Items.OfType<MenuItem>().Single(i => ((string)i.Header!).StartsWith("Fantasy RPG"));

        // Adding a card marks the deck dirty, so loading a template must ask first.
        vm.AddCardRowCommand.Execute(null);
        Assert.True(vm.IsDirty);
        fantasy.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Click(Dialog<UnsavedChangesDialog>(window), "Cancel");
        // Cancel keeps the current deck: the ten cards plus the added one.
        Assert.Equal(11, vm.Rows.Count);

        fantasy.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The caption uses a typographic apostrophe and must match exactly.
        Click(Dialog<UnsavedChangesDialog>(window), "Don’t save");
        // Discarding loads the sample's ten rows and leaves the deck clean.
        Assert.Equal(10, vm.Rows.Count);
        Assert.Equal("RPG Item / Spell", vm.ActiveBlueprint.Name);
        Assert.False(vm.IsDirty);
    }

    [AvaloniaFact]
    public void SavedDeckOpensInANewWindowWithItsPicturesRestored()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var picture = temp.File("Plasma Overload.png");
        WritePng(picture, SKColors.Red);
        // MatchArt links the picture to the card whose name matches the file name.
        vm.MatchArt([picture]);
        var icon = temp.File("fire bolt.svg");
        // A minimal SVG whose file name contains a space.
        File.WriteAllText(icon, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><rect width=\"10\" height=\"10\" fill=\"#F00\"/></svg>");
        vm.ImportCustomIcon(icon);
        var path = temp.File("deck.cardproj");

        vm.SaveProjectToPath(path);
        Assert.False(vm.IsDirty);
        Assert.Equal(path, vm.CurrentFilePath);
        // The original picture is deleted before reopening. The restored art_path must then point
        // at a different file that exists.
        File.Delete(picture);
        var (reopened, vm2) = Open(temp);
        vm2.LoadProjectFromPath(path);

        Assert.Equal(vm.Layers.Select(l => l.Name), vm2.Layers.Select(l => l.Name));
        Assert.Equal(vm.Rows.Select(r => r.Name), vm2.Rows.Select(r => r.Name));
        // The space in the icon's file name becomes an underscore in its tag.
        Assert.Contains("[fire_bolt]  ·  fire bolt.svg", vm2.IconTags);
        var restored = vm2.Rows[0]["art_path"];
        Assert.NotEqual(picture, restored);
        Assert.True(File.Exists(restored));
        // The window title starts with the project file name without its extension.
        Assert.StartsWith("deck — CardStudio", reopened.Title);
    }

    [AvaloniaFact]
    public void UnsavedChangesGuardOnCloseAndOpenAsksAndSaveSavesFirst()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var path = temp.File("deck.cardproj");
        // Saving first gives the deck a path, so the later Save choice can write without asking
        // for one.
        vm.SaveProjectToPath(path);
        vm.AddCardRowCommand.Execute(null);

        window.Close();
        // Cancel keeps the window open and the changes unsaved.
        Click(Dialog<UnsavedChangesDialog>(window), "Cancel");
        Assert.True(window.IsVisible);
        Assert.True(vm.IsDirty);

        window.Close();
        Click(Dialog<UnsavedChangesDialog>(window), "Save");
        Assert.False(window.IsVisible);
        // Reading the file back finds 11 rows, so Save wrote the added card before the window
        // closed.
        Assert.Equal(11, new ProjectRepository(temp.File("cache")).Load(path).Datasets[0].Rows.Count);

        var (other, vm2) = Open(temp);
        vm2.AddCardRowCommand.Execute(null);
        // Ctrl+O is guarded by the same unsaved-changes question.
        other.KeyPress(Key.O, RawInputModifiers.Control, PhysicalKey.O, "o");
        Click(Dialog<UnsavedChangesDialog>(other), "Cancel");
        Assert.True(vm2.IsDirty);
        other.Close();
        Click(Dialog<UnsavedChangesDialog>(other), "Don’t save");
        Assert.False(other.IsVisible);
    }

    [AvaloniaFact]
    public void LinkedSpreadsheetsFillTheGridAndALinkedCsvLiveReloads()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var grid = window.FindControl<DataGrid>("CardDataGrid")!;
        var xlsx = temp.File("deck.xlsx");
        // Writes a one-row sheet with MiniExcel, where Power is stored as a number.
        MiniExcelLibs.MiniExcel.SaveAs(xlsx, new[] { new Dictionary<string, object> { ["Name"] = "Goblin", ["Power"] = 2 } });
        vm.ImportSpreadsheet(xlsx);
        Assert.Equal(["Name", "Power"], grid.Columns.Select(c => (string)c.Header!));
        // The numeric cell arrives as the string "2".
        Assert.Equal("2", vm.Rows[0]["Power"]);

        var csv = temp.File("deck.csv");
        File.WriteAllText(csv, "Name,Cost\nA,1\nB,2\n");
        // Importing another file replaces both the rows and the grid's columns.
        vm.ImportSpreadsheet(csv);
        Assert.Equal(["A", "B"], vm.Rows.Select(r => r.Name));
        Assert.Equal(["Name", "Cost"], grid.Columns.Select(c => (string)c.Header!));

        // Rewriting the linked CSV triggers a reload with no further call. WaitFor polls until the
        // third row appears, and the new Flavor column reaches the grid.
        File.WriteAllText(csv, "Name,Cost,Flavor\nA,1,x\nB,5,y\nC,3,z\n");
        WaitFor(() => vm.Rows.Count == 3);
        Assert.Equal(["A", "B", "C"], vm.Rows.Select(r => r.Name));
        Assert.Equal("5", vm.Rows[1]["Cost"]);
        Assert.Contains("Flavor", grid.Columns.Select(c => (string)c.Header!));
    }

    [AvaloniaFact]
    public void ExportCsvWritesEveryRowReadableBack()
    {
        using var temp = new TempFolder();
        var (_, vm) = Open(temp);
        var path = temp.File("out.csv");

        vm.ExportCsvToPath(path);

        // Reading the export back with the importer checks the round trip: same columns in the
        // same order, the same names, and the first card's Effect text.
        var (columns, rows) = SpreadsheetImporter.LoadFile(path);
        Assert.Equal(vm.ActiveDataset.Columns, columns);
        Assert.Equal(vm.Rows.Select(r => r.Name), rows.Select(r => r.GetValue("Name")));
        Assert.Equal(vm.Rows[0]["Effect"], rows[0].GetValue("Effect"));
    }

    [AvaloniaFact]
    public async Task PastedRowsAreAddedOrReplaceTheCards()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);

        // With an empty clipboard, Ctrl+V only reports a status message.
        await window.Clipboard!.ClearAsync();
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        WaitFor(() => vm.StatusText.StartsWith("Nothing to paste"));
        Assert.StartsWith("Nothing to paste", vm.StatusText);

        // Tab-separated text whose first line is the header row.
        await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(window.Clipboard!, "Name\tCost\tFlavor\nA\t1\tx\nB\t2\ty");
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        // The paste choice dialog opens asynchronously, so the test waits for an owned window to
        // appear.
        WaitFor(() => window.OwnedWindows.Count > 0);
        Click(Dialog<ChoiceDialog>(window), "Add to the deck");
        // Two pasted rows join the ten: 12 cards, with B last.
        Assert.Equal(12, vm.Rows.Count);
        Assert.Equal("B", vm.Rows[11].Name);
        // The new Flavor column is added to every row, including the original ten.
        Assert.All(vm.ActiveDataset.Rows, r => Assert.True(r.Values.ContainsKey("Flavor")));
        Assert.Equal("y", vm.Rows[11]["Flavor"]);

        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        WaitFor(() => window.OwnedWindows.Count > 0);
        // The caption includes the current card count, 12.
        Click(Dialog<ChoiceDialog>(window), "Replace the 12 cards");
        Assert.Equal(["A", "B"], vm.Rows.Select(r => r.Name));
    }

    [AvaloniaFact]
    public void GridEditsCardsAndTheCardCommandsWork()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var grid = window.FindControl<DataGrid>("CardDataGrid")!;
        // Kept so the test can check that an edit replaces the preview with a new bitmap object.
        var before = vm.PreviewBitmap;

        grid.Focus();
        grid.SelectedItem = vm.Rows[0];
        grid.CurrentColumn = grid.Columns[1];
        Assert.True(grid.BeginEdit());
        // Sets the value through the row's indexer while the cell is in edit mode.
        vm.Rows[0]["Name"] = "Renamed";
        grid.CommitEdit();
        Assert.True(vm.IsDirty);
        Assert.NotSame(before, vm.PreviewBitmap);
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        // Ctrl+Z reverts the rename to the first card's name from the deck Open provides.
        Assert.Equal("Plasma Overload", vm.Rows[0].Name);

        Assert.Equal("10 cards · 22 with copies", vm.CardCountText);
        vm.AddCardRowCommand.Execute(null);
        // A new card is named after the new card count, 11.
        Assert.Equal("New Card 11", vm.SelectedRow!.Name);
        vm.SelectedRow = vm.Rows[1];
        vm.DuplicateCardRowCommand.Execute(null);
        // The copy goes straight after its source, at index 2, with " copy" appended. Deleting it
        // leaves 11 cards with the third one selected.
        Assert.Equal("Aegis Protocol copy", vm.Rows[2].Name);
        vm.DeleteCardRowCommand.Execute(null);
        Assert.Equal(11, vm.Rows.Count);
        Assert.Equal("3 of 11", vm.CardPositionText);

        window.FindControl<Border>("CanvasHost")!.Focus();
        // With the canvas focused, PageDown steps to the next card.
        window.KeyPress(Key.PageDown, RawInputModifiers.None, PhysicalKey.PageDown, null);
        Assert.Equal("4 of 11", vm.CardPositionText);
        window.KeyPress(Key.PageUp, RawInputModifiers.None, PhysicalKey.PageUp, null);
        // PageUp returns to card 3, then the previous-card command moves to card 2.
        vm.PreviousCardCommand.Execute(null);
        Assert.Equal("2 of 11", vm.CardPositionText);
    }

    [AvaloniaFact]
    public async Task ArtFolderMatchesCardsAndOneDroppedPictureGoesToTheSelectedCard()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var folder = Directory.CreateDirectory(temp.File("art")).FullName;
        foreach (var name in new[] { "Plasma Overload.png", "012_neural_spike.png", "other.png" })
            WritePng(Path.Combine(folder, name), SKColors.Red);

        // CollectImageFiles expands the folder into its image files before matching.
        vm.MatchArt(App.ViewModels.MainWindowViewModel.CollectImageFiles([folder]));

        Assert.Equal(Path.Combine(folder, "Plasma Overload.png"), vm.Rows[0]["art_path"]);
        // A leading number and underscores do not stop a match: that file goes to the third card.
        Assert.Equal(Path.Combine(folder, "012_neural_spike.png"), vm.Rows[2]["art_path"]);
        // The file that matched no card is named in the status text.
        Assert.Contains("other.png", vm.StatusText);

        var single = temp.File("my picture.png");
        WritePng(single, SKColors.Blue);
        vm.SelectedRow = vm.Rows[4];
        var dropped = new Avalonia.Input.DataTransfer();
        // Builds a drag payload holding the single picture as a storage file.
        dropped.Add(Avalonia.Input.DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(single)))!));
        // Sends DragEnter, then Drop, at the same window point, as a real drag would.
        foreach (var step in new[] { Avalonia.Input.Raw.RawDragEventType.DragEnter, Avalonia.Input.Raw.RawDragEventType.Drop })
            window.DragDrop(new Avalonia.Point(600, 300), step, dropped, DragDropEffects.Copy, RawInputModifiers.None);
        // Runs queued UI work so the drop handler finishes before the checks.
        Pump();

        Assert.Equal(single, vm.Rows[4]["art_path"]);
        // Only the selected card gets the picture; the next card's art_path stays empty.
        Assert.Equal("", vm.Rows[5]["art_path"]);
    }
}

using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CardStudio.App.ViewModels;
using CardStudio.Export;

namespace CardStudio.App.Views;

public partial class MainWindow : Window
{
    // Save the deck straight to a file the player picked — no hunting for an app folder.
    private async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        // Ask where to save, then write the deck.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Deck CSV",
            DefaultExtension = "csv",
            SuggestedFileName = "deck.csv",
        });
        // Null means the save picker was cancelled, so nothing is written.
        if (file is null) return;
        Guarded("export the CSV",
            () => Vm.ExportCsvToPath(file.Path.LocalPath));
    }

    // Open the activation window when activation is available.
    private async void OnActivateLicenseClick(object? sender, RoutedEventArgs e)
    {
        if (!Vm.CanActivateLicense) return;
        // The dialog shares the main view model and is owned by this window, which keeps it modal
        // until it closes.
        var window = new LicenseWindow { DataContext = Vm };
        await window.ShowDialog(this);
    }

    // Export the whole deck to the chosen format into a folder the player picks.
    private async void OnExportPodClick(object? sender, RoutedEventArgs e) =>
        await PickFolderAndExportAsync(ExportTarget.PrintOnDemandPngs);

    private async void OnExportPdfClick(object? sender, RoutedEventArgs e) =>
        await PickFolderAndExportAsync(ExportTarget.PrintAndPlayPdf);

    private async void OnExportTtsClick(object? sender, RoutedEventArgs e) =>
        await PickFolderAndExportAsync(ExportTarget.TabletopSimulator);

    private async void OnExportFoundryClick(object? sender, RoutedEventArgs e) =>
        await PickFolderAndExportAsync(ExportTarget.FoundryVttWebpZip);

    private async void OnExportEngineClick(object? sender, RoutedEventArgs e) =>
        await PickFolderAndExportAsync(ExportTarget.GameEngineJsonAndPngs);

    // Open a proof row's own artwork. The row hands its card across as the button's tag,
    // so the click needs no lookup back into the deck.
    private void OnProofCardClick(object? sender, RoutedEventArgs e)
    {
        // Any other sender, or a tag that isn't a proof card, is ignored.
        if (sender is Button { Tag: DeckProofCard proofCard })
            Vm.SelectProofCard(proofCard);
    }

    // Ask where the files should land, then export there: one error handler for every
    // output.
    private async Task PickFolderAndExportAsync(ExportTarget target)
    {
        var folder = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Choose a folder for the exported files",
                AllowMultiple = false,
            });
        // A cancelled folder picker returns an empty list, so nothing is exported.
        if (folder.Count == 0) return;
        try
        {
            // LocalPath turns the picker's file URI into a plain file-system path. With multiple
            // selection off, the first folder is the only one.
            await Vm.RunExportAsync(target, folder[0].Path.LocalPath);
        }
        catch (Exception ex)
        {
            // The click handlers that await this are async void, so an exception left uncaught
            // here would reach the UI thread instead of the status line.
            Vm.StatusText = "Couldn’t finish the export: " + ex.Message;
        }
    }

    // Keep the window standing if an export hits a file that won't write — a full disk,
    // a missing folder — and say what happened.
    private void Guarded(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Vm.StatusText = "Couldn’t " + what + ": " + ex.Message;
        }
    }
}

using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CardStudio.App.Views;
using CardStudio.Export;
using CardStudio.Rendering;
using CardStudio.Tests.Data;
using ComfyUI.StandIn;
using SkiaSharp;
using static CardStudio.Tests.Ui.TestApp;

namespace CardStudio.Tests.Ui;

/// <summary>Exports, the licence window, generated art, the samples' rendering and the crash log.</summary>
public class OutputJobTests
{
    [AvaloniaFact]
    public async Task EveryExportWritesFiveWatermarkedCardsInTrialWithTheProgressBarRunning()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var progress = new List<double>();
        var exporting = false;
        // The handler records every progress value and whether IsExporting was ever true, because
        // the flag is false again once RunExportAsync completes.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.ExportProgress)) progress.Add(vm.ExportProgress);
            if (e.PropertyName == nameof(vm.IsExporting)) exporting |= vm.IsExporting;
        };
        // Each target maps to a file pattern that must match at least one file in that target's
        // own subfolder, for example "*.pdf" for the print-and-play PDF.
        var expected = new Dictionary<ExportTarget, string>
        {
            [ExportTarget.PrintOnDemandPngs] = "*_back.png", [ExportTarget.PrintAndPlayPdf] = "*.pdf",
            [ExportTarget.TabletopSimulator] = "TTS_SavedObject.json", [ExportTarget.GameEngineJsonAndPngs] = "cards_data.json",
            [ExportTarget.FoundryVttWebpZip] = "*_FoundryVTT.zip",
        };
        foreach (var (target, pattern) in expected)
        {
            var folder = Directory.CreateDirectory(temp.File(target.ToString())).FullName;
            await vm.RunExportAsync(target, folder);
            Pump();
            Assert.NotEmpty(Directory.GetFiles(folder, pattern));
            Assert.StartsWith("Trial Exported 5 cards", vm.StatusText);
        }
        Assert.True(exporting);
        Assert.Contains(100d, progress);
        Assert.False(vm.IsExporting);
        // Trial mode still exports all five cards: the print-on-demand folder holds one front PNG
        // per card.
        Assert.Equal(5, Directory.GetFiles(temp.File("PrintOnDemandPngs"), "*_front.png").Length);

        // The exported card carries the watermark: it differs from the same card rendered without one.
        using var exported = SKBitmap.Decode(Path.Combine(temp.File("GameEngineJsonAndPngs"), "001_Plasma Overload.png"));
        using var renderer = new CardRenderer();
        // This renders the first row with the same blueprint, no icons and trimmed to cut size,
        // which gives a reference without the export's changes.
        using var plain = renderer.RenderBitmap(vm.ActiveBlueprint, vm.Rows[0].Model, new Dictionary<string, global::CardStudio.Core.Models.IconAsset>(), trimToCutSize: true);
        Assert.Equal((plain.Width, plain.Height), (exported.Width, exported.Height));
        // The exported bitmap is converted to the reference's colour type first, so the byte
        // comparison compares pixels and not pixel formats.
        Assert.NotEqual(plain.Bytes, exported.Copy(plain.ColorType).Bytes);

        Assert.True(vm.HasExportFolder);
        Click(window, "Open export folder");
        // The test only scans PATH for xdg-open. If it is missing, opening the folder must fail
        // and say so in the status text.
        var opener = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(dir => File.Exists(Path.Combine(dir, "xdg-open")));
        if (!opener) Assert.StartsWith("Couldn’t open the folder", vm.StatusText);
    }

    [AvaloniaFact]
    public void ActivateRefusesAWrongKeyInItsWindowAndTheAppStaysInTrial()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);

        Click(window, "Activate…");
        var dialog = Dialog<LicenseWindow>(window);
        // This key has the expected prefix but must be rejected. The dialog stays open, the app
        // stays in trial, and no license.key is written.
        dialog.FindControl<TextBox>("KeyBox")!.Text = "CS1-eyJsaWNlbnNlSWQiOiIxIn0.AAAA";
        Click(dialog, "Activate");

        Assert.Contains("invalid", dialog.FindControl<TextBlock>("ActivationMessage")!.Text);
        Assert.True(dialog.IsVisible);
        Assert.True(vm.IsTrialMode);
        Assert.Contains("Trial", window.Title);
        Assert.False(File.Exists(temp.File("license.key")));
    }

    [AvaloniaFact]
    public async Task GeneratedArtFromTheComfyUiStandInReachesEveryCard()
    {
        using var temp = new TempFolder();
        var (_, vm) = Open(temp);
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", temp.Path);
        try
        {
            await vm.GenerateComfyArtCommand.ExecuteAsync(null);
            Assert.StartsWith("ComfyUI isn’t running", vm.StatusText);

            using var server = new ComfyServer(8188);
            var before = LayoutJobTests.Png(vm.PreviewBitmap);
            await vm.GenerateComfyArtCommand.ExecuteAsync(null);

            Assert.Equal("Generated 10 art images.", vm.StatusText);
            Assert.All(vm.Rows, row => Assert.True(File.Exists(row["art_path"])));
            Assert.StartsWith(temp.Path, vm.Rows[0]["art_path"]);
            Assert.NotEqual(before, LayoutJobTests.Png(vm.PreviewBitmap));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [AvaloniaFact]
    public void EveryLayerOfTheFourSamplesDrawsOnItsFirstCard()
    {
        using var temp = new TempFolder();
        var (_, vm) = Open(temp);
        // Print guides are turned off so that the guide drawing stays out of every preview
        // comparison.
        vm.ShowPrintGuides = false;
        var silent = new List<string>();
        for (var sample = 0; sample < vm.SampleNames.Count; sample++)
        {
            vm.LoadSample(sample);
            // The loop walks a snapshot of the list, since setting ActiveBlueprint happens inside
            // it.
            foreach (var blueprint in vm.Blueprints.ToList())
            {
                vm.ActiveBlueprint = blueprint;
                vm.SelectedLayer = null;
                foreach (var layer in blueprint.Layers)
                {
                    var shown = LayoutJobTests.Png(vm.PreviewBitmap);
                    layer.Visible = false;
                    vm.OnLayerFlagsChanged();
                    // A layer whose hiding leaves the preview PNG byte-identical draws nothing on
                    // the first card, and it is collected under its sample and blueprint name.
                    if (shown.SequenceEqual(LayoutJobTests.Png(vm.PreviewBitmap))) silent.Add($"{vm.SampleNames[sample]} / {blueprint.Name} / {layer.Name}");
                    layer.Visible = true;
                    vm.OnLayerFlagsChanged();
                }
            }
        }
        Assert.Empty(silent);
    }

    [Fact]
    public void AStartUpCrashLeavesCrashLogInTheDataFolder()
    {
        using var temp = new TempFolder();
        var app = Path.Combine(AppContext.BaseDirectory, "CardStudio.App.dll");
        var start = new ProcessStartInfo("dotnet", [app]) { RedirectStandardError = true, RedirectStandardOutput = true };
        start.Environment["HOME"] = temp.Path;
        start.Environment.Remove("XDG_DATA_HOME");
        // No display to open a window on: the start fails.
        start.Environment["DISPLAY"] = ":987";
        start.Environment.Remove("WAYLAND_DISPLAY");

        using var process = Process.Start(start)!;
        // Both redirected streams are drained so that a full pipe cannot stall the child before it
        // exits.
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000));

        Assert.NotEqual(0, process.ExitCode);
        var log = Path.Combine(temp.Path, ".local", "share", "CardStudio", "crash.log");
        Assert.True(File.Exists(log));
        Assert.Contains("Exception", File.ReadAllText(log));
    }
}

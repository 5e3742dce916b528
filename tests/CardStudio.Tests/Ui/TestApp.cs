using Avalonia;
using Avalonia.Headless;
using CardStudio.App.ViewModels;
using CardStudio.App.Views;
using CardStudio.Tests.Data;

[assembly: AvaloniaTestApplication(typeof(CardStudio.Tests.Ui.TestApp))]

namespace CardStudio.Tests.Ui;

/// <summary>The program's own App on Avalonia's headless platform, drawing with Skia.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::CardStudio.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The main window shown with a view model whose licence file lies in a temporary folder (trial mode).</summary>
    public static (MainWindow Window, MainWindowViewModel Vm) Open(TempFolder temp)
    {
        var vm = new MainWindowViewModel(temp.File("license.key"));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        return (window, vm);
    }
}

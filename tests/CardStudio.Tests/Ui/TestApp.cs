using Avalonia;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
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

    /// <summary>Runs what the UI thread has queued (posted work, dialogs opening, awaited continuations).</summary>
    public static void Pump() => Dispatcher.UIThread.RunJobs();

    /// <summary>Clicks the button showing <paramref name="text"/> inside <paramref name="root"/>.</summary>
    public static void Click(Control root, string text)
    {
        var button = root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);
        // The automation peer clicks as a user does: Click handlers and the bound command both run.
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Pump();
    }

    /// <summary>The one open dialog of type <typeparamref name="T"/> owned by <paramref name="owner"/>.</summary>
    public static T Dialog<T>(Window owner) where T : Window
    {
        Pump();
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Waits, pumping the UI thread, until <paramref name="done"/> holds or about five seconds pass.</summary>
    public static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(50);
            Pump();
        }
    }
}

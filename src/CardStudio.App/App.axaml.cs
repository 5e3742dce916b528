/*
 * Builds the desktop main window with its view model and, on first run, shows the quick-start once
 * the window opens. The flag is saved before awaiting, so it stays recorded even if the guide is
 * closed early.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CardStudio.App.ViewModels;
using CardStudio.App.Views;

namespace CardStudio.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window; other lifetimes start without one.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow
            {
                DataContext = new MainWindowViewModel(),
            };
            desktop.MainWindow = window;

            if (!AppSettings.QuickStartShown)
            {
                window.Opened += async (_, _) =>
                {
                    AppSettings.QuickStartShown = true;
                    await window.ShowQuickStartAsync();
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}

/*
 * Starts the Avalonia desktop app. If startup or the run loop throws, it writes a timestamped
 * crash log to the data directory before rethrowing.
 */
using Avalonia;
using CardStudio.Core;

namespace CardStudio.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(AppPaths.CrashLogPath, $"{DateTimeOffset.Now:u}\n{ex}");
            }
            catch (Exception writeEx) when (writeEx is IOException or UnauthorizedAccessException)
            {
            }

            // The rethrow keeps the original exception, and log-write IO and access errors are
            // swallowed so they cannot replace it.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}

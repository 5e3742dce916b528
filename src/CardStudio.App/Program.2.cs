using System;
using System.IO;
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
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            // The app ships without a console, so a startup crash would otherwise be
            // completely invisible; always leave behind a reason the user can report.
            try
            {
                // The data directory may not exist yet on a first run, so it is created before the
                // log is written.
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // This overwrites the file, so only the most recent startup crash is kept.
                File.WriteAllText(
                    AppPaths.CrashLogPath,
                    $"{DateTimeOffset.Now:u}\n{exception}");
            }
            catch (Exception logExceptionError) when (logExceptionError is IOException or UnauthorizedAccessException)
            {
                // Best effort only — never mask the original exception.
            }

            // A bare rethrow keeps the original stack trace, and the process still ends with the
            // failure.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}

using System.IO;
using CardStudio.Core.Models;

namespace CardStudio.Data;

/// <summary>
/// Watches a single file on disk and fires an event (with the freshly re-read rows)
/// when that file changes. Designed for the push-model integration: a sheet edit
/// flows into the live app in well under a second, without the designer having to
/// click anything. The implementation uses a native FileSystemWatcher, a short
/// debounce to coalesce the burst most editors/sync clients produce on save, and a
/// retried read because a file that just changed may still be briefly locked
/// mid-write.
///
/// Misreading this file risks either missing a change (renderer feels stale) or
/// double-rendering (rendered twice for one save).
/// </summary>
public sealed class LiveFileWatcher : IDisposable
{
    /// <summary>Raised (on a background thread) with a freshly read copy of the file.</summary>
    public event Action<List<string>, List<DatasetRow>>? FileReloaded;

    /// <summary>Raised when a reload attempt fails after retries (file gone, etc).</summary>
    public event Action<Exception>? ReloadFailed;

    private readonly Lock _gate = new();
    private FileSystemWatcher? _watcher;
    private Timer? _debounceTimer;
    private string? _targetFilePath;
    private int _suppressedWrites;

    /// <summary>Begin watching <paramref name="filePath"/>; replaces any prior target.</summary>
    public void Watch(string filePath)
    {
        Stop();
        var full = Path.GetFullPath(filePath);
        var dir = Path.GetDirectoryName(full);
        var name = Path.GetFileName(full);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            // A missing directory leaves nothing watched, and no error is raised.
            return;
        }
        _targetFilePath = full;
        // The whole directory is watched because saves often write a temp file and rename it over
        // the target. Created and Renamed catch that, and the handlers filter by full path.
        _watcher = new FileSystemWatcher(dir, "*.*")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += OnFsEvent;
        _watcher.Created += OnFsEvent;
        _watcher.Renamed += OnRenamedEvent;
    }

    // When suppressed (currently inside the app's own save path),
    // we skip reload triggers for any events that fire during that window. Avoids
    // ping-ponging the app against itself when the same process wrote the file.
    public void SuppressSelfWrite(Action writeAction)
    {
        // Each write holds the suppression from before it starts until 300 ms after writeAction
        // returns or throws, so a second write inside that window keeps its own hold.
        Interlocked.Increment(ref _suppressedWrites);
        try
        {
            writeAction();
        }
        finally
        {
            // Hold the suppression briefly past the write so the watcher event
            // (which may fire async after the write returns) is still ignored.
            _ = Task.Delay(300).ContinueWith(_ => Interlocked.Decrement(ref _suppressedWrites));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;

            if (_watcher is not null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
            _targetFilePath = null;
        }
    }

    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        if (_targetFilePath is null ||
            !string.Equals(Path.GetFullPath(e.FullPath), _targetFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ScheduleReload();
    }

    private void OnRenamedEvent(object sender, RenamedEventArgs e)
    {
        if (_targetFilePath is null ||
            !string.Equals(Path.GetFullPath(e.FullPath), _targetFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // e.FullPath is the new name, so renaming a file onto the target reloads it, while
        // renaming the target away does not.
        ScheduleReload();
    }

    // Debounce window: editors (Excel especially) burst a handful of write/temp-file
    // events within ~20-80 ms of a single visible "save". Anything later than a
    // couple hundred ms is a genuinely separate edit — fire it.
    private void ScheduleReload()
    {
        // Events raised while suppressed are discarded, not deferred.
        if (Volatile.Read(ref _suppressedWrites) > 0)
        {
            return;
        }
        lock (_gate)
        {
            _debounceTimer?.Dispose();
            // Replacing the timer restarts the 150 ms window, so a burst causes one reload. For
            // example, events at 0, 40 and 80 ms reload once, at about 230 ms.
            _debounceTimer = new Timer(
                _ => _ = ReloadWithRetryAsync(),
                null,
                dueTime: 150,
                period: Timeout.Infinite);
        }
    }

    private async Task ReloadWithRetryAsync()
    {
        var path = _targetFilePath;
        // A missing file ends the attempt silently, without raising ReloadFailed.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        // A file that just changed can still be locked mid-flush.
        // A handful of short retries is far cheaper than failing the render.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var (headers, rows) = SpreadsheetImporter.LoadFile(path);
                FileReloaded?.Invoke(headers, rows);
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                // The delay grows linearly: 50, 100, 150 and 200 ms after the first four
                // IOExceptions, about 500 ms in total. A fifth IOException falls through to the
                // general catch and raises ReloadFailed.
                await Task.Delay(50 * (attempt + 1)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ReloadFailed?.Invoke(ex);
                return;
            }
        }
    }

    public void Dispose() => Stop();
}

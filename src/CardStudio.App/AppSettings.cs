/*
 * Keeps the quick-start flag in a JSON object file. Each read reparses the whole file, and each
 * set rewrites it while keeping any other keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CardStudio.Core;

namespace CardStudio.App;

/// <summary>Small per-user UI settings stored as JSON in the data directory.</summary>
internal static class AppSettings
{
    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "settings.json");

    public static bool QuickStartShown
    {
        // A missing file, unreadable file, non-object file or missing key all read as false.
        get => Read()?["quickStartShown"]?.GetValue<bool>() ?? false;
        set
        {
            var node = Read() ?? new JsonObject();
            node["quickStartShown"] = value;
            Write(node);
        }
    }

    private static JsonObject? Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Any read or parse failure counts as no settings, so a corrupt file is replaced by a
            // fresh object on the next write.
            return null;
        }
    }

    private static void Write(JsonObject node)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(FilePath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

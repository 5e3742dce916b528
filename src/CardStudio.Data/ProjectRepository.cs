/*
 * Stores a CardProject in a single SQLite file and rebuilds it from that file. Save clears all
 * seven tables inside one transaction and rewrites them: metadata, blueprints with their layers,
 * datasets with their rows, icons, and the bytes of referenced image files, committing only at the
 * end. Load reads the tables back in parent-before-child order and attaches layers and rows
 * through id dictionaries. It then calls RestoreMissingAssets, which writes embedded images whose
 * original paths are gone into a cache folder and repoints the loaded project at those copies.
 * Layers, dataset columns and row values travel as camelCase JSON through the shared JsonOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CardStudio.Core;
using CardStudio.Core.Models;
using Microsoft.Data.Sqlite;

namespace CardStudio.Data;

/// <summary>
/// Holds no connection between calls: Save and Load each open and dispose their own connection, so
/// the only per-instance state is the cache root.
/// </summary>
public sealed class ProjectRepository
{
    /// <summary>
    /// Compared case-insensitively, so ".PNG" and ".png" both qualify; entries include the leading
    /// dot because Path.GetExtension returns it that way.
    /// </summary>
    private static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp",
        ".bmp",
        ".gif",
        ".svg"
    };

    /// <summary>
    /// Parent folder for restored assets; RestoreMissingAssets puts each project's files in a
    /// subfolder named after the sanitized project id.
    /// </summary>
    private readonly string _assetCacheRoot;

    public ProjectRepository(string? assetCacheRoot = null)
    {
        // Passing null, or omitting the argument, falls back to AppPaths.ProjectAssetsDirectory.
        _assetCacheRoot = assetCacheRoot ?? AppPaths.ProjectAssetsDirectory;
    }
    /// <summary>
    /// Save and Load must use the same options: with a camelCase naming policy, Load only binds the
    /// stored payloads back to properties because it applies the same policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Rewrites the whole file rather than updating it, and mutates the project by renumbering each
    /// layer's ZIndex and each row's RowIndex to its list position. If anything throws before
    /// Commit, the transaction is disposed uncommitted and rolls back, so the previous file
    /// contents survive.
    /// </summary>
    public void Save(string filePath, CardProject project)
    {
        var dir = Path.GetDirectoryName(filePath);
        // GetDirectoryName yields an empty string for a bare file name such as "deck.cards", and
        // CreateDirectory would throw on that, so the step is skipped.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Pooling is disabled so the file handle is released when the connection is disposed,
        // instead of staying open in a pool.
        using var conn = new SqliteConnection($"Data Source={filePath};Pooling=False");
        conn.Open();
        // Runs before the transaction so a brand-new file gets its tables; on an existing file the
        // IF NOT EXISTS statements do nothing.
        EnsureSchema(conn);

        using var tx = conn.BeginTransaction();
        // Clearing every table inside the same transaction means removed blueprints, layers or
        // icons vanish from the file, yet nothing is lost if a later insert fails.
        ExecuteNonQuery(conn, tx, "DELETE FROM ProjectMeta; DELETE FROM Layers; DELETE FROM Blueprints; DELETE FROM DatasetRows; DELETE FROM Datasets; DELETE FROM Icons; DELETE FROM Assets;");

        UpsertMeta(conn, tx, "Id", project.Id);
        UpsertMeta(conn, tx, "Name", project.Name);
        // Load reads back only the Id and Name keys; this entry is written but not consulted
        // there.
        UpsertMeta(conn, tx, "SchemaVersion", "1");

        foreach (var blueprint in project.Blueprints)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO Blueprints (Id, Name, PresetId, BleedWidthPx, BleedHeightPx, CutWidthPx, CutHeightPx, SafeWidthPx, SafeHeightPx, Dpi, BackgroundHex)
VALUES ($id, $name, $preset, $bw, $bh, $cw, $ch, $sw, $sh, $dpi, $bg);
""";
            cmd.Parameters.AddWithValue("$id", blueprint.Id);
            cmd.Parameters.AddWithValue("$name", blueprint.Name);
            cmd.Parameters.AddWithValue("$preset", blueprint.PresetId);
            cmd.Parameters.AddWithValue("$bw", blueprint.BleedWidthPx);
            cmd.Parameters.AddWithValue("$bh", blueprint.BleedHeightPx);
            cmd.Parameters.AddWithValue("$cw", blueprint.CutWidthPx);
            cmd.Parameters.AddWithValue("$ch", blueprint.CutHeightPx);
            cmd.Parameters.AddWithValue("$sw", blueprint.SafeWidthPx);
            cmd.Parameters.AddWithValue("$sh", blueprint.SafeHeightPx);
            cmd.Parameters.AddWithValue("$dpi", blueprint.Dpi);
            cmd.Parameters.AddWithValue("$bg", blueprint.BackgroundHex);
            cmd.ExecuteNonQuery();

            // Reassigning ZIndex before serializing keeps the ZIndex column and the JSON payload
            // in agreement. For example, a blueprint with three layers stores them as 0, 1 and 2
            // regardless of their earlier values.
            for (var i = 0; i < blueprint.Layers.Count; i++)
            {
                var layer = blueprint.Layers[i];
                layer.ZIndex = i;
                using var layerCmd = conn.CreateCommand();
                layerCmd.Transaction = tx;
                layerCmd.CommandText = """
INSERT INTO Layers (Id, BlueprintId, ZIndex, PayloadJson)
VALUES ($id, $bpId, $z, $payload);
""";
                layerCmd.Parameters.AddWithValue("$id", layer.Id);
                layerCmd.Parameters.AddWithValue("$bpId", blueprint.Id);
                layerCmd.Parameters.AddWithValue("$z", layer.ZIndex);
                // The entire layer object is stored as one payload, which Load reads back with
                // Deserialize<LayerBase>.
                layerCmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(layer, JsonOptions));
                layerCmd.ExecuteNonQuery();
            }
        }

        foreach (var dataset in project.Datasets)
        {
            using var dsCmd = conn.CreateCommand();
            dsCmd.Transaction = tx;
            dsCmd.CommandText = """
INSERT INTO Datasets (Id, Name, BlueprintId, LinkedFilePath, ColumnsJson)
VALUES ($id, $name, $bpId, $link, $cols);
""";
            dsCmd.Parameters.AddWithValue("$id", dataset.Id);
            dsCmd.Parameters.AddWithValue("$name", dataset.Name);
            dsCmd.Parameters.AddWithValue("$bpId", dataset.BlueprintId);
            // A null link becomes SQL NULL, which the nullable LinkedFilePath column accepts and
            // Load maps back to null through IsDBNull.
            dsCmd.Parameters.AddWithValue("$link", dataset.LinkedFilePath ?? (object)DBNull.Value);
            dsCmd.Parameters.AddWithValue("$cols", JsonSerializer.Serialize(dataset.Columns, JsonOptions));
            dsCmd.ExecuteNonQuery();

            // RowIndex is renumbered the same way as layer ZIndex, and Load's ORDER BY RowIndex
            // depends on this to restore row order.
            for (var i = 0; i < dataset.Rows.Count; i++)
            {
                var row = dataset.Rows[i];
                row.RowIndex = i;
                using var rowCmd = conn.CreateCommand();
                rowCmd.Transaction = tx;
                rowCmd.CommandText = """
INSERT INTO DatasetRows (Id, DatasetId, RowIndex, DataJson)
VALUES ($id, $dsId, $idx, $data);
""";
                rowCmd.Parameters.AddWithValue("$id", row.Id);
                rowCmd.Parameters.AddWithValue("$dsId", dataset.Id);
                rowCmd.Parameters.AddWithValue("$idx", row.RowIndex);
                // Only the cell dictionary is serialized; its comparer is not stored, so Load
                // reapplies a case-insensitive one.
                rowCmd.Parameters.AddWithValue("$data", JsonSerializer.Serialize(row.Values, JsonOptions));
                rowCmd.ExecuteNonQuery();
            }
        }

        // Tag is the primary key and this is a plain INSERT, so two icons with the same tag make
        // the insert throw and roll back the entire save.
        foreach (var icon in project.Icons)
        {
            using var iconCmd = conn.CreateCommand();
            iconCmd.Transaction = tx;
            iconCmd.CommandText = """
INSERT INTO Icons (Tag, FilePath, DefaultTintHex)
VALUES ($tag, $path, $tint);
""";
            iconCmd.Parameters.AddWithValue("$tag", icon.Tag);
            iconCmd.Parameters.AddWithValue("$path", icon.FilePath);
            iconCmd.Parameters.AddWithValue("$tint", icon.DefaultTintHex ?? (object)DBNull.Value);
            iconCmd.ExecuteNonQuery();
        }

        // Assets go last, after every path they come from has been written. A file that vanished
        // or cannot be read since CollectAssetPaths checked it is skipped, and that reference
        // stays path-only.
        foreach (var assetPath in CollectAssetPaths(project))
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(assetPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            using var assetCmd = conn.CreateCommand();
            assetCmd.Transaction = tx;
            // OR REPLACE keeps a repeated OriginalPath from aborting the save; the later bytes
            // win.
            assetCmd.CommandText = """
INSERT OR REPLACE INTO Assets (OriginalPath, FileName, Data) VALUES ($path, $name, $data);
""";
            assetCmd.Parameters.AddWithValue("$path", assetPath);
            assetCmd.Parameters.AddWithValue("$name", Path.GetFileName(assetPath));
            assetCmd.Parameters.AddWithValue("$data", data);
            assetCmd.ExecuteNonQuery();
        }

        // Nothing done by this method becomes visible in the file until this commit.
        tx.Commit();
    }

    /// <summary>
    /// Gathers candidate file strings from icon paths, image layer sources, nine-slice frame
    /// sources and every dataset cell. Duplicates are removed case-insensitively, and each survivor
    /// is filtered through IsEmbeddableAsset. Null or blank strings may enter the set but are
    /// rejected there. As an iterator, it runs its file-system checks lazily while Save enumerates
    /// it.
    /// </summary>
    private static IEnumerable<string> CollectAssetPaths(CardProject project)
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var icon in project.Icons)
        {
            unique.Add(icon.FilePath);
        }

        foreach (var layer in project.Blueprints.SelectMany(b => b.Layers))
        {
            if (layer is ImageLayer image)
            {
                unique.Add(image.SourceTemplate);
            }
            else if (layer is NineSliceFrameLayer nineSlice)
            {
                unique.Add(nineSlice.FrameSource);
            }
        }

        foreach (var value in project.Datasets.SelectMany(d => d.Rows).SelectMany(r => r.Values.Values))
        {
            unique.Add(value);
        }

        foreach (var path in unique)
        {
            if (IsEmbeddableAsset(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// 64 MiB. Larger files stay referenced by path only.
    /// </summary>
    private const long MaxEmbeddedAssetBytes = 64L * 1024 * 1024;

    // Only embed absolute paths that point at real image files (not templates with {placeholders}).
    private static bool IsEmbeddableAsset(string value)
    {
        // Cheap string checks run before any disk access. A value containing '{' such as
        // "C:\art\{Name}.png" is rejected outright, as is anything over 1024 characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Contains('{'))
        {
            return false;
        }

        try
        {
            // Relative paths are refused because FileInfo would resolve them against the current
            // working directory, making the result depend on where the app was started.
            if (!AssetExtensions.Contains(Path.GetExtension(value)) || !Path.IsPathRooted(value))
            {
                return false;
            }

            // A missing file, or one over 67,108,864 bytes, is not embedded and remains referenced
            // only by its path.
            var info = new FileInfo(value);
            return info.Exists && info.Length <= MaxEmbeddedAssetBytes;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Path and FileInfo throw these exceptions for malformed or inaccessible paths; every
            // such case counts as not embeddable.
            return false;
        }
    }

    // Extracts embedded assets that are no longer on disk (e.g. the project moved to another
    // machine) to a per-project cache folder and re-points icons/layers/dataset values at them.
    private void RestoreMissingAssets(SqliteConnection conn, CardProject project)
    {
        // Maps each original path to its restored copy. It is case-insensitive so lookups treat
        // paths the same way CollectAssetPaths deduplicated them.
        var cached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT OriginalPath, FileName, Data FROM Assets;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var originalPath = reader.GetString(0);
                // An asset whose original file still exists is left alone, so references keep
                // pointing at the live file rather than the cache.
                if (File.Exists(originalPath))
                {
                    continue;
                }

                var data = (byte[])reader.GetValue(2);
                var sanitizedName = SanitizeFileName(reader.GetString(1));
                // Each project gets its own cache subfolder, keyed by its sanitized id.
                var bundleDir = Path.Combine(_assetCacheRoot, SanitizeFileName(project.Id));
                // The first 12 hex characters of the content's SHA-256 hash prefix the name. Two
                // different files both named card.png therefore land in separate cache files,
                // while identical content maps to the same one, e.g. "<12 hex>_card.png".
                var fileHash = Convert.ToHexString(SHA256.HashData(data)).Substring(0, 12);
                var restoredPath = Path.Combine(bundleDir, $"{fileHash}_{sanitizedName}");
                try
                {
                    Directory.CreateDirectory(bundleDir);
                    // An existing cache file of the same length is taken to be this asset and not
                    // rewritten, so repeated loads avoid redundant writes.
                    if (!File.Exists(restoredPath) || new FileInfo(restoredPath).Length != data.Length)
                    {
                        File.WriteAllBytes(restoredPath, data);
                    }

                    cached[originalPath] = restoredPath;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // If the cache cannot be written, the asset gets no mapping, and its
                    // references keep the missing original path.
                    continue;
                }
            }
        }

        // With no mapping there is nothing to repoint, so the project is returned exactly as read.
        if (cached.Count == 0)
        {
            return;
        }

        foreach (var icon in project.Icons)
        {
            if (cached.TryGetValue(icon.FilePath, out var restored))
            {
                icon.FilePath = restored;
            }
        }

        foreach (var layer in project.Blueprints.SelectMany(b => b.Layers))
        {
            if (layer is ImageLayer image && cached.TryGetValue(image.SourceTemplate, out var restoredImage))
            {
                image.SourceTemplate = restoredImage;
            }
            else if (layer is NineSliceFrameLayer nineSlice && cached.TryGetValue(nineSlice.FrameSource, out var restoredFrame))
            {
                nineSlice.FrameSource = restoredFrame;
            }
        }

        foreach (var row in project.Datasets.SelectMany(d => d.Rows))
        {
            // The keys are copied first so the loop does not enumerate the dictionary it is
            // writing to.
            foreach (var key in row.Values.Keys.ToList())
            {
                // The pattern skips null cell values; only values that exactly match a restored
                // original path, ignoring case, are replaced.
                if (row.Values[key] is { } value && cached.TryGetValue(value, out var restoredValue))
                {
                    row.Values[key] = restoredValue;
                }
            }
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Every character other than letters, digits, '-', '.' and '_' becomes '_', so "hero
        // art.png" becomes "hero_art.png". Only an empty input ends up blank and falls back to
        // "asset".
        var sanitized = new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "asset" : sanitized;
    }

    /// <summary>
    /// Rebuilds the project and then restores missing assets, which may rewrite file paths on the
    /// returned object. Because EnsureSchema runs first, a file without tables loads as an empty
    /// project, with the tables created in it.
    /// </summary>
    public CardProject Load(string filePath)
    {
        using var conn = new SqliteConnection($"Data Source={filePath};Pooling=False");
        conn.Open();
        EnsureSchema(conn);

        // Properties without a matching ProjectMeta key keep the defaults set by CardProject's
        // constructor.
        var project = new CardProject();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Key, Value FROM ProjectMeta;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key = reader.GetString(0);
                var value = reader.GetString(1);
                if (key == "Id")
                {
                    project.Id = value;
                }
                else if (key == "Name")
                {
                    project.Name = value;
                }
            }
        }

        // Keyed by blueprint id so the layer query below can attach each layer to its parent.
        var blueprintMap = new Dictionary<string, Blueprint>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
SELECT Id, Name, PresetId, BleedWidthPx, BleedHeightPx, CutWidthPx, CutHeightPx, SafeWidthPx, SafeHeightPx, Dpi, BackgroundHex
FROM Blueprints;
""";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var bp = new Blueprint
                {
                    Id = reader.GetString(0),
                    Name = reader.GetString(1),
                    PresetId = reader.GetString(2),
                    BleedWidthPx = reader.GetInt32(3),
                    BleedHeightPx = reader.GetInt32(4),
                    CutWidthPx = reader.GetInt32(5),
                    CutHeightPx = reader.GetInt32(6),
                    SafeWidthPx = reader.GetInt32(7),
                    SafeHeightPx = reader.GetInt32(8),
                    Dpi = reader.GetInt32(9),
                    BackgroundHex = reader.GetString(10)
                };
                blueprintMap[bp.Id] = bp;
                project.Blueprints.Add(bp);
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // A single query returns layers for every blueprint in ascending ZIndex order, so each
            // blueprint's list is filled back to front in its saved order. A layer whose JSON
            // deserializes to null, or whose blueprint id is unknown, is dropped.
            cmd.CommandText = "SELECT BlueprintId, PayloadJson FROM Layers ORDER BY ZIndex ASC;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var blueprintId = reader.GetString(0);
                var payload = reader.GetString(1);
                if (JsonSerializer.Deserialize<LayerBase>(payload, JsonOptions) is { } layer &&
                    blueprintMap.TryGetValue(blueprintId, out var bp))
                {
                    bp.Layers.Add(layer);
                }
            }
        }

        var datasetMap = new Dictionary<string, Dataset>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name, BlueprintId, LinkedFilePath, ColumnsJson FROM Datasets;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var ds = new Dataset
                {
                    Id = reader.GetString(0),
                    Name = reader.GetString(1),
                    BlueprintId = reader.GetString(2),
                    LinkedFilePath = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Columns = JsonSerializer.Deserialize<List<string>>(reader.GetString(4), JsonOptions) ?? []
                };
                datasetMap[ds.Id] = ds;
                project.Datasets.Add(ds);
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            // RowIndex is read back as stored rather than renumbered, and rows whose DatasetId
            // matches no dataset are discarded.
            cmd.CommandText = "SELECT Id, DatasetId, RowIndex, DataJson FROM DatasetRows ORDER BY RowIndex ASC;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var datasetId = reader.GetString(1);
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(3), JsonOptions) ?? [];
                if (datasetMap.TryGetValue(datasetId, out var ds))
                {
                    ds.Rows.Add(new DatasetRow
                    {
                        Id = reader.GetString(0),
                        RowIndex = reader.GetInt32(2),
                        Values = new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase)
                    });
                }
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Tag, FilePath, DefaultTintHex FROM Icons;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                project.Icons.Add(new IconAsset
                {
                    Tag = reader.GetString(0),
                    FilePath = reader.GetString(1),
                    DefaultTintHex = reader.IsDBNull(2) ? null : reader.GetString(2)
                });
            }
        }

        // Runs last because it rewrites paths in icons, layers and rows that must already be
        // loaded, and it reads the Assets table over the still-open connection.
        RestoreMissingAssets(conn, project);
        return project;
    }

    /// <summary>
    /// Each CREATE uses IF NOT EXISTS, so an existing table is left unchanged even if its columns
    /// differ from these. Blueprint, dataset and layer links are plain TEXT ids with no declared
    /// foreign keys; they are resolved only in code.
    /// </summary>
    private static void EnsureSchema(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS ProjectMeta (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Blueprints (
    Id TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    PresetId TEXT NOT NULL,
    BleedWidthPx INTEGER NOT NULL,
    BleedHeightPx INTEGER NOT NULL,
    CutWidthPx INTEGER NOT NULL,
    CutHeightPx INTEGER NOT NULL,
    SafeWidthPx INTEGER NOT NULL,
    SafeHeightPx INTEGER NOT NULL,
    Dpi INTEGER NOT NULL,
    BackgroundHex TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Layers (
    Id TEXT PRIMARY KEY,
    BlueprintId TEXT NOT NULL,
    ZIndex INTEGER NOT NULL,
    PayloadJson TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Datasets (
    Id TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    BlueprintId TEXT NOT NULL,
    LinkedFilePath TEXT,
    ColumnsJson TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS DatasetRows (
    Id TEXT PRIMARY KEY,
    DatasetId TEXT NOT NULL,
    RowIndex INTEGER NOT NULL,
    DataJson TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Icons (
    Tag TEXT PRIMARY KEY,
    FilePath TEXT NOT NULL,
    DefaultTintHex TEXT
);
CREATE TABLE IF NOT EXISTS Assets (
    OriginalPath TEXT PRIMARY KEY,
    FileName TEXT NOT NULL,
    Data BLOB NOT NULL
);
""";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// OR REPLACE on the Key primary key means writing an existing key overwrites its value instead
    /// of failing.
    /// </summary>
    private static void UpsertMeta(SqliteConnection conn, SqliteTransaction tx, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR REPLACE INTO ProjectMeta (Key, Value) VALUES ($k, $v);";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs arbitrary SQL, possibly several statements such as the DELETE batch in Save, under the
    /// given transaction and discards any result.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}

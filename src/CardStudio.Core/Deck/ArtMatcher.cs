using System.Text;
using System.Text.RegularExpressions;
using CardStudio.Core.Models;

namespace CardStudio.Core.Deck;

/// <summary>Matches card images to dataset rows by filename ↔ card name.</summary>
public static partial class ArtMatcher
{
    /// <summary>Image extensions treated as card art when importing a folder.</summary>
    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".svg"
    };

    /// <summary>
    /// Each row maps to at most one file, while one file may be given to several rows.
    /// </summary>
    public sealed record Result(IReadOnlyDictionary<DatasetRow, string> Matches, IReadOnlyList<string> UnmatchedFiles);

    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>Lowercased alphanumeric-only form used for fuzzy filename matching.</summary>
    public static string Key(string text)
    {
        var builder = new StringBuilder(text.Length);
        // FormKD splits accented letters into a base letter and a mark, and the mark is dropped,
        // so "Lim-Dûl's" gives "limduls".
        foreach (var c in text.Normalize(NormalizationForm.FormKD))
            if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
        return builder.ToString();
    }

    /// <summary>
    /// Digits must be followed by at least one separator, so "012_sol_ring" gives "sol_ring" but a
    /// bare "012" is left as it is.
    /// </summary>
    [GeneratedRegex(@"^\d+[\s._-]+")]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// Matches image file names against dataset rows by normalized key of their Name, Title or id
    /// column. The file name is tried as is first, then with a leading number prefix removed
    /// ("012_sol_ring.png"). Files with no match are returned.
    /// </summary>
    public static Result Match(IEnumerable<string> files, IEnumerable<DatasetRow> rows)
    {
        var rowList = rows.ToList();
        var byKey = new Dictionary<string, List<DatasetRow>>();
        foreach (var row in rowList)
            foreach (var column in new[] { "Name", "Title", "id" })
            {
                var key = Key(row.GetValue(column, ""));
                if (key.Length == 0) continue;
                if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = [];
                // Name and Title can produce the same key, so this check keeps a row from being
                // listed twice under one key.
                if (!list.Contains(row)) list.Add(row);
            }

        var matches = new Dictionary<DatasetRow, string>();
        var unmatched = new List<string>();
        // Files are sorted so that when several files fit one row, the first in case-insensitive
        // order wins through TryAdd.
        foreach (var file in files.Where(IsImage).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Both '/' and '\\' are stripped whatever the platform.
            var baseName = Path.GetFileNameWithoutExtension(file[(file.LastIndexOfAny(['/', '\\']) + 1)..]);
            // The full name is tried before the prefix-stripped name, and the first key that has
            // rows wins.
            var candidates = new[] { Key(baseName), Key(LeadingNumber().Replace(baseName, "")) }
                .Where(k => k.Length > 0)
                .Select(k => byKey.GetValueOrDefault(k))
                .FirstOrDefault(l => l is not null);
            if (candidates is null) { unmatched.Add(file); continue; }
            foreach (var row in candidates)
                matches.TryAdd(row, file);
        }
        return new Result(matches, unmatched);
    }
}

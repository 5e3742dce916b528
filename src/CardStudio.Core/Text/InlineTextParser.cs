using System.Text;
using System.Text.RegularExpressions;
using CardStudio.Core.Models;

namespace CardStudio.Core.Text;

/// <summary>
/// Fills <c>{Column}</c> from a dataset row and splits the result into text, <c>[tag]</c> /
/// <c>[tag:colour]</c> icons and line breaks.
/// </summary>
public static partial class InlineTextParser
{
    // A cell may itself hold {Column} tokens ("Deal {dmg} damage"), so filling repeats a few times.
    private const int MaxPasses = 4;

    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Variable();

    [GeneratedRegex(@"\[([A-Za-z0-9_\-]+)(?::([^\[\]]+))?\]|\r?\n")]
    private static partial Regex IconOrBreak();

    /// <summary>Replaces each {Column} with the row's value (case-insensitive); no row leaves the template as it is.</summary>
    public static string InterpolateVariables(string template, DatasetRow? row)
    {
        if (row is null || string.IsNullOrEmpty(template))
            return template ?? string.Empty;
        var text = template;
        for (var pass = 0; pass < MaxPasses && text.Contains('{'); pass++)
        {
            var next = Variable().Replace(text, m => row.GetValue(m.Groups[1].Value.Trim(), ""));
            if (next == text) break;
            text = next;
        }
        return text;
    }

    public static IReadOnlyList<InlineToken> Parse(string template, DatasetRow? row)
    {
        var text = InterpolateVariables(template, row);
        var tokens = new List<InlineToken>();
        var last = 0;
        foreach (Match match in IconOrBreak().Matches(text))
        {
            if (match.Index > last)
                tokens.Add(new TextToken(text[last..match.Index]));
            tokens.Add(match.Groups[1].Success
                ? new IconToken(match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value.Trim() : null)
                : new LineBreakToken());
            last = match.Index + match.Length;
        }
        if (last < text.Length)
            tokens.Add(new TextToken(text[last..]));
        return tokens;
    }

    /// <summary>The filled text with icons written as their [tag] and no colours.</summary>
    public static string ToPlainText(string template, DatasetRow? row)
    {
        var builder = new StringBuilder();
        foreach (var token in Parse(template, row))
            builder.Append(token switch
            {
                TextToken t => t.Text,
                IconToken i => $"[{i.Tag}]",
                _ => "\n",
            });
        return builder.ToString();
    }
}

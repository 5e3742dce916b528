/*
 * Turns a dataset row into style overrides for one layer. ResolveOverrides first copies non-blank
 * bound column values onto a fresh LayerOverrides, then walks the layer's rules in list order,
 * testing each enabled rule's condition group through EvaluateGroup and EvaluateClause and letting
 * each matched rule overwrite whatever it sets. Clauses compare trimmed strings
 * case-insensitively, except GreaterThan and LessThan, which parse both sides as numbers first.
 */
using System.Globalization;
using CardStudio.Core.Models;

namespace CardStudio.Core.Evaluation;

/// <summary>
/// Evaluates a layer's DataBindings and If→Then rules against a dataset row.
/// Pure logic — no UI or rendering dependencies.
/// </summary>
public static class RuleEvaluator
{
    /// <summary>
    /// Resolves the styling overrides that apply to <paramref name="layer"/> for <paramref name="row"/>.
    /// Bindings are applied first (direct per-layer overrides), then rules in order — later matched
    /// rules override earlier ones.
    /// </summary>
    public static LayerOverrides ResolveOverrides(LayerBase layer, DatasetRow? row)
    {
        var overrides = new LayerOverrides();
        // Without a row there is nothing to bind or test, so every override stays unset.
        if (row is null)
            return overrides;

        foreach (var (property, column) in layer.DataBindings)
        {
            if (string.IsNullOrWhiteSpace(column)) continue;
            var value = row.GetValue(column, "").Trim();
            // Blank cells are skipped, so an empty column never sets a property; a binding whose
            // property name matches no case below is also ignored.
            if (value.Length == 0) continue;

            switch (property.ToLowerInvariant())
            {
                case "visible":
                    // Only "false" in any case or "0" hides the layer; any other non-blank text,
                    // such as "no" or "off", makes it visible.
                    overrides.Visible = !(value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0");
                    break;
                case "fillhex":
                    overrides.FillHex = value;
                    break;
                case "strokehex":
                    overrides.StrokeHex = value;
                    break;
                case "tinthex":
                    overrides.TintHex = value;
                    break;
                case "textcolorhex":
                    overrides.TextColorHex = value;
                    break;
                case "sourcetemplate":
                    overrides.SourceOverride = value;
                    break;
            }
        }

        if (layer.Rules.Count == 0)
            return overrides;

        foreach (var rule in layer.Rules)
        {
            if (!rule.Enabled)
                continue;
            // A rule whose group has no clauses never matches, because EvaluateGroup returns false
            // for an empty group.
            if (!EvaluateGroup(rule.When, row))
                continue;

            // Only the non-null fields of Apply overwrite, so a later rule that sets only Opacity
            // keeps the FillHex set by an earlier rule or binding.
            if (rule.Apply.Visible is { } vis) overrides.Visible = vis;
            if (rule.Apply.Opacity is { } op) overrides.Opacity = op;
            if (rule.Apply.FillHex is { } fill) overrides.FillHex = fill;
            if (rule.Apply.StrokeHex is { } stroke) overrides.StrokeHex = stroke;
            if (rule.Apply.TintHex is { } tint) overrides.TintHex = tint;
            if (rule.Apply.TextColorHex is { } textColor) overrides.TextColorHex = textColor;
            if (rule.Apply.FontSize is { } size) overrides.FontSize = size;
            if (rule.Apply.SourceOverride is { } src) overrides.SourceOverride = src;
        }

        return overrides;
    }

    public static bool EvaluateGroup(ConditionGroup group, DatasetRow row)
    {
        if (group.Clauses.Count == 0)
            return false; // an empty condition group should never opt a card in
        // Any combinator other than Or is treated as And.
        return group.Combinator == LogicalCombinator.Or
            ? group.Clauses.Any(c => EvaluateClause(c, row))
            : group.Clauses.All(c => EvaluateClause(c, row));
    }

    public static bool EvaluateClause(ConditionClause clause, DatasetRow row)
    {
        // A missing column reads as "", so Equals against a blank value succeeds and IsEmpty is
        // true for rows that lack the column.
        var actual = row.GetValue(clause.Column, "").Trim();
        var expected = clause.Value.Trim();

        return clause.Operator switch
        {
            ConditionOperator.Equals => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.NotEquals => !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.IsEmpty => string.IsNullOrWhiteSpace(actual),
            ConditionOperator.Contains => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.InList => expected.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(item => string.Equals(actual, item, StringComparison.OrdinalIgnoreCase)),
            ConditionOperator.GreaterThan => TryCompareNumeric(actual, expected, out var gt) && gt > 0,
            ConditionOperator.LessThan => TryCompareNumeric(actual, expected, out var lt) && lt < 0,
            _ => false
        };
    }

    private static bool TryCompareNumeric(string left, string right, out int comparison)
    {
        // NumberStyles.Any with the invariant culture also accepts thousands separators and
        // exponents, so "1,000" reads as 1000 and "2e3" as 2000.
        if (double.TryParse(left, NumberStyles.Any, CultureInfo.InvariantCulture, out var l) &&
            double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out var r))
        {
            comparison = l.CompareTo(r);
            return true;
        }
        comparison = 0;
        return false;
    }
}

/*
 * Computes per-layer style overrides for one dataset row in two passes. The first pass copies
 * bound column values into the matching override slots. The second layers in the Apply settings of
 * each enabled rule whose condition group matches. Rules run in list order, so a later matching
 * rule overwrites any field that a binding or an earlier rule set, while null Apply fields leave
 * earlier values in place. Clauses compare trimmed text case-insensitively, and numeric
 * comparisons are parsed in invariant culture.
 */
using System.Globalization;
using System.Linq;
using CardStudio.Core.Models;

namespace CardStudio.Core.Evaluation;

public static class RuleEvaluator
{
    public static LayerOverrides ResolveOverrides(LayerBase layer, DatasetRow? row)
    {
        var overrides = new LayerOverrides();
        // With no row, neither bindings nor rules are consulted and the result is an empty
        // override set; this also keeps EvaluateClause from ever receiving a null row from here.
        if (row is null) return overrides;

        foreach (var (key, column) in layer.DataBindings)
        {
            if (string.IsNullOrWhiteSpace(column)) continue;
            var value = row.GetValue(column).Trim();
            if (string.IsNullOrEmpty(value)) continue;

            // Binding keys match in any case, and unknown keys are skipped silently; Opacity and
            // FontSize have no binding case, so only rules can set them.
            switch (key.ToLowerInvariant())
            {
                case "visible":
                    // Only "false" in any case, or "0", hides the layer; any other non-empty text,
                    // such as "no", makes it visible.
                    overrides.Visible = !value.Equals("false", StringComparison.OrdinalIgnoreCase) && value != "0";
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

        if (layer.Rules.Count == 0) return overrides;

        foreach (var rule in layer.Rules)
        {
            if (!rule.Enabled) continue;
            if (!EvaluateGroup(rule.When, row)) continue;

            // Rules apply after bindings, so a matching rule wins: a FillHex of "#fff" bound from
            // a column is replaced by a matching rule's FillHex, but kept if that rule leaves
            // FillHex null.
            if (rule.Apply.Visible.HasValue) overrides.Visible = rule.Apply.Visible;
            if (rule.Apply.Opacity.HasValue) overrides.Opacity = rule.Apply.Opacity;
            if (rule.Apply.FillHex is not null) overrides.FillHex = rule.Apply.FillHex;
            if (rule.Apply.StrokeHex is not null) overrides.StrokeHex = rule.Apply.StrokeHex;
            if (rule.Apply.TintHex is not null) overrides.TintHex = rule.Apply.TintHex;
            if (rule.Apply.TextColorHex is not null) overrides.TextColorHex = rule.Apply.TextColorHex;
            if (rule.Apply.FontSize.HasValue) overrides.FontSize = rule.Apply.FontSize;
            if (rule.Apply.SourceOverride is not null) overrides.SourceOverride = rule.Apply.SourceOverride;
        }

        return overrides;
    }

    public static bool EvaluateGroup(ConditionGroup group, DatasetRow? row)
    {
        // An empty group never matches, even under And, where All over an empty list would
        // otherwise return true.
        if (group.Clauses.Count == 0) return false;
        return group.Combinator == LogicalCombinator.Or
            ? group.Clauses.Any(c => EvaluateClause(c, row))
            : group.Clauses.All(c => EvaluateClause(c, row));
    }

    public static bool EvaluateClause(ConditionClause clause, DatasetRow? row)
    {
        // Both sides are trimmed, so a cell of " Rare " equals an expected "rare" under Equals.
        var actual = row!.GetValue(clause.Column).Trim();
        var expected = clause.Value.Trim();

        // InList splits the expected text on commas and drops blank entries, so "a, b,,c" tests
        // against a, b and c. GreaterThan and LessThan are false whenever either side fails to
        // parse, so "abc" is neither greater nor less than "1".
        return clause.Operator switch
        {
            ConditionOperator.Equals => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.NotEquals => !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.IsEmpty => string.IsNullOrWhiteSpace(actual),
            ConditionOperator.Contains => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            ConditionOperator.InList => expected
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(item => string.Equals(actual, item, StringComparison.OrdinalIgnoreCase)),
            ConditionOperator.GreaterThan => TryCompareNumeric(actual, expected, out var cmp) && cmp > 0,
            ConditionOperator.LessThan => TryCompareNumeric(actual, expected, out var cmpLt) && cmpLt < 0,
            _ => false
        };
    }

    private static bool TryCompareNumeric(string left, string right, out int comparison)
    {
        // NumberStyles.Any with the invariant culture accepts thousands separators and exponents,
        // with "." as the decimal point, so "1,200" parses as 1200.
        if (double.TryParse(left, NumberStyles.Any, CultureInfo.InvariantCulture, out var l) &&
            double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out var r))
        {
            comparison = l.CompareTo(r);
            return true;
        }
        // On failure the comparison is 0, and callers read it only after a true result.
        comparison = 0;
        return false;
    }
}

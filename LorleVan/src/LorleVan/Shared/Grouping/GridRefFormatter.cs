namespace LorleVan.Shared.Grouping;

using System;
using System.Globalization;

/// <summary>
/// Normalizes a grid line pair. Grid line labels are free-form user data and may be either axis,
/// so the pair is sorted canonically rather than positionally: a non-numeric label always precedes
/// a numeric one, and within an axis kind labels compare as strings. A two-line pair normalizes to
/// "A-B", so reversed inputs converge to the same combination.
/// </summary>
public static class GridRefFormatter
{
    public static string Normalize(string line1, string line2)
    {
        var a = string.IsNullOrWhiteSpace(line1) ? null : line1.Trim();
        var b = string.IsNullOrWhiteSpace(line2) ? null : line2.Trim();

        // A single usable label is returned alone, without a dash; two blanks give null.
        if (a == null) return b;
        if (b == null) return a;

        // Ties keep a-then-b, so equal labels still give "A-A".
        return Compare(x: a, y: b) <= 0 ? a + "-" + b : b + "-" + a;
    }

    private static int Compare(string x, string y)
    {
        var xn = IsNumeric(x);
        var yn = IsNumeric(y);
        // Non-numeric sorts first: "3" with "C" gives "C-3".
        if (xn != yn) return xn ? 1 : -1;

        var textual = string.Compare(strA: x, strB: y, comparisonType: StringComparison.OrdinalIgnoreCase);

        // The ordinal tiebreak keeps case variants such as "a" and "A" in a stable order.
        return textual != 0 ? textual : string.CompareOrdinal(strA: x, strB: y);
    }

    private static bool IsNumeric(string s)
        => double.TryParse(s: s, style: NumberStyles.Any, provider: CultureInfo.InvariantCulture,
            result: out _);
}

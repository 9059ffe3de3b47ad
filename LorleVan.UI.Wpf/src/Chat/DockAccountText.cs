using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>Splits a full name of the form "First Last (organization)" into the
/// name part and the organization/environment part. The split is a greedy
/// last-paren match, since the organization segment may itself contain parentheses.</summary>
public static class DockAccountText
{
    private static readonly char[] WordSeparators = { ' ', '\t', '-', '.', '_', ',' };

    /// <summary>Name part and organization/environment part of a full name.
    /// No trailing paren: name only, empty detail. Empty input yields two empty strings.</summary>
    public static (string Name, string Detail) Split(string? fullName)
    {
        // Null is treated as empty, and surrounding whitespace never reaches either part.
        string trimmed = (fullName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        if (trimmed.EndsWith(")", StringComparison.Ordinal))
        {
            // LastIndexOf, not IndexOf: cut at the last "(" so the name is everything before it.
            int open = trimmed.LastIndexOf('(');
            // A "(" at index 0 leaves no name part, so the whole text is returned as the name.
            if (open > 0)
            {
                string name = trimmed.Substring(0, open).Trim();
                // The last character is the ")", hence the -2. For "Ana Ruiz (Acme)" open is 9,
                // and Substring(10, 4) gives "Acme".
                string detail = trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim();
                // A name that is blank after trimming falls back to the whole trimmed text.
                if (name.Length > 0)
                {
                    return (name, detail);
                }
            }
        }

        return (trimmed, string.Empty);
    }

    /// <summary>Up to two initials from the name part: first and last word, or
    /// the single leading character when only one word qualifies. Words that do not
    /// start with a letter or digit are skipped. Empty when no word qualifies.</summary>
    public static string Initials(string? fullName)
    {
        // Only the name part is used, so the organization never adds initials. "Ana María Ruiz
        // (Acme)" gives "AR".
        List<string> letters = Split(fullName).Name
            .Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(FirstLetter)
            .Where(letter => letter.Length > 0)
            .ToList();

        if (letters.Count == 0)
        {
            return string.Empty;
        }

        string initials = letters.Count == 1
            ? letters[0]
            : letters[0] + letters[letters.Count - 1];
        // Uppercased with the current culture, so the result can differ by locale.
        return initials.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Organization and environment joined with a middot,
    /// skipping blanks. Empty when both are blank.</summary>
    public static string Detail(string? organization, string? environment)
    {
        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(organization))
        {
            parts.Add(organization.Trim());
        }

        if (!string.IsNullOrWhiteSpace(environment))
        {
            parts.Add(environment.Trim());
        }

        return string.Join(" · ", parts);
    }

    // The word's first text element when it is a letter or digit, so a
    // surrogate pair is not split in two.
    private static string FirstLetter(string word)
    {
        string first = System.Globalization.StringInfo.GetNextTextElement(word);
        // An empty word or a leading symbol gives an empty string, which the caller filters out.
        return first.Length > 0 && char.IsLetterOrDigit(first, 0) ? first : string.Empty;
    }
}

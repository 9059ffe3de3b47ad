using System.Text.RegularExpressions;

namespace IxlaZo.Shared.Assistant;

/// <summary>
/// Walks an assistant markdown string for inline image references and substitutes
/// them with caller-supplied <c>data:</c> URLs, or with plain markdown links when no
/// data is available for a reference.
/// </summary>
public static class ChatImageInliner
{
    // Matches ``![alt](url)`` with an http/https url and an optional quoted title.
    // No nested parens and no reference-style images.
    private static readonly Regex ImagePattern = new Regex(
        @"!\[(?<alt>[^\]]*)\]\((?<url>https?://[^)\s]+)(?:\s+""[^""]*"")?\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Cheap check whether the markdown may contain an inline image (<c>![</c>),
    /// so callers can skip the image pipeline for replies that cannot change.
    /// </summary>
    public static bool MayContainWebImage(string markdown)
    {
        // A false result means no image can match, because the pattern always starts with "![".
        if (string.IsNullOrEmpty(markdown)) return false;
        return markdown.IndexOf("![", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Returns the distinct image URLs in order of first appearance (compared
    /// case-insensitively).
    /// </summary>
    public static IReadOnlyList<string> ExtractImageUrls(string markdown)
    {
        var urls = new List<string>();
        if (string.IsNullOrEmpty(markdown)) return urls;

        // The set only tracks duplicates; the list keeps the original order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only http/https urls match, so data: urls already inlined are never collected again.
        foreach (Match m in ImagePattern.Matches(markdown))
        {
            var url = m.Groups["url"].Value;
            if (seen.Add(url)) urls.Add(url);
        }
        return urls;
    }

    /// <summary>
    /// Substitutes every image reference whose URL appears in
    /// <paramref name="dataUriByUrl"/> with the mapped data: URL, keeping the alt text.
    /// References whose URL is missing, or whose mapped value is null/empty, are
    /// replaced with a plain markdown link (<c>[caption](url)</c>).
    /// </summary>
    public static string Apply(string markdown, IReadOnlyDictionary<string, string> dataUriByUrl)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown;

        // Dictionary lookup uses the dictionary's own comparer, which may differ from the
        // case-insensitive dedupe in ExtractImageUrls.
        return ImagePattern.Replace(markdown, m =>
        {
            // Null map or empty mapped value falls back to a link, so no image is left with an
            // empty target.
            return dataUriByUrl is not null && dataUriByUrl.TryGetValue(m.Groups["url"].Value, out var dataUri)
                && !string.IsNullOrEmpty(dataUri)
                ? "![" + m.Groups["alt"].Value + "](" + dataUri + ")"
                : LinkFor(m);
        });
    }

    /// <summary>
    /// Replaces every image reference with a link form (<c>[caption](url)</c>).
    /// The caption is the alt text followed by " (image)", or "View image" when the
    /// alt text is empty.
    /// </summary>
    public static string DegradeToLinks(string markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown;
        // Titles in the reference are dropped; only alt and url survive.
        return ImagePattern.Replace(markdown, LinkFor);
    }

    // Shared by DegradeToLinks and Apply so both use the same caption selection.
    private static string LinkFor(Match m)
    {
        // Alt "Roof" becomes "[Roof (image)](url)"; blank or spaces-only alt becomes "[View
        // image](url)".
        var rawAlt = (m.Groups["alt"].Value ?? "").Trim();
        var caption = rawAlt.Length == 0 ? "View image" : rawAlt + " (image)";
        return "[" + caption + "](" + m.Groups["url"].Value + ")";
    }
}

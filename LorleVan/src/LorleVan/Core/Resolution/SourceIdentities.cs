using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorleVan.Shared.Helpers;

namespace LorleVan.Core.Resolution;

public static class SourceIdentities
{
    /// <summary>
    /// Order matters: it sets candidate order, and AddStem strips only the first extension that
    /// matches.
    /// </summary>
    public static readonly IReadOnlyList<string> AppendedExtensions = new[] { ".nwc", ".rvt", ".nwd", ".ifc" };

    /// <summary>
    /// The identity a file is appended under: a fingerprint of its trimmed, lower-cased name.
    /// </summary>
    public static string ForAppendedFile(string fileName)
        => string.IsNullOrWhiteSpace(fileName)
            ? null
            : ContextPublishPlanner.Fingerprint(
                "coordination-source|" + fileName.Trim().ToLowerInvariant(), 0, 0);

    /// <summary>
    /// Every identity an open model might have been appended under: one per file stem
    /// (from its title, path and central path) and appended extension.
    /// </summary>
    public static IReadOnlyList<string> CandidatesFor(HostModelDocument document)
    {
        if (document is null)
            return System.Array.Empty<string>();
        var stems = new List<string>();
        AddStem(stems, document.Title);
        AddStem(stems, FileStem(document.PathName));
        AddStem(stems, FileStem(document.CentralPath));
        // A title "A.rvt" and a path ".../A.rvt" reduce to one stem "A", giving four candidates,
        // not eight.
        return stems.SelectMany(stem => AppendedExtensions.Select(ext => ForAppendedFile(stem + ext)))
                    .Distinct()
                    .ToList();
    }

    /// <summary>
    /// The unhashed file names behind CandidatesFor: each stem with each appended
    /// extension, in the order of AppendedExtensions.
    /// </summary>
    public static IReadOnlyList<string> CandidateFileNames(HostModelDocument document)
    {
        if (document is null)
            return System.Array.Empty<string>();
        var stems = new List<string>();
        AddStem(stems, document.Title);
        AddStem(stems, FileStem(document.PathName));
        AddStem(stems, FileStem(document.CentralPath));
        return stems.SelectMany(stem => AppendedExtensions.Select(ext => stem + ext))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    private static void AddStem(List<string> stems, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        var stem = value.Trim();
        foreach (var ext in AppendedExtensions)
            if (stem.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase))
            {
                // Only one extension is stripped, so "a.nwc.rvt" becomes "a.nwc".
                stem = stem[..^ext.Length];
                break;
            }
        if (stem.Length > 0 && !stems.Contains(stem, System.StringComparer.OrdinalIgnoreCase))
            stems.Add(stem);
    }

    private static string FileStem(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            // Backslashes are normalised so Windows paths split on any platform.
            return Path.GetFileNameWithoutExtension(path.Replace('\\', '/').Split('/').Last());
        }
        catch (System.ArgumentException)
        {
            return null;
        }
    }
}

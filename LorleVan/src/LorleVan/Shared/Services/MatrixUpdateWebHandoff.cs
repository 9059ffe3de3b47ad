/*
 * Produces the label and address for sending the user to a clash set's web page, switching to the
 * matrix update workflow when dependents exist.
 */
using System;

namespace LorleVan.Shared.Services;

/// <summary>
/// Builds the web review location that matches the number of clash sets which use an
/// affected matrix.
/// </summary>
public static class MatrixUpdateWebHandoff
{
    public sealed class Result
    {
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
        public bool OpensUpdateWorkflow { get; set; }
    }

    /// <summary>
    /// Both the base address and the clash-set id must be non-blank or an ArgumentException is
    /// thrown. Trailing slashes are trimmed from the base and the id is escaped as a data string. A
    /// count of zero or less returns the fallback label and the plain address. Otherwise the
    /// singular format is used for exactly one dependent and the plural format for more, with the
    /// count as argument {0}; for example 3 with "Update {0} sets" gives "Update 3 sets", plus the
    /// updateMatrices query flag.
    /// </summary>
    public static Result Create(
        string webBaseUrl, string clashSetId, int dependentCount,
        string singularFormat, string pluralFormat, string fallbackLabel)
    {
        if (string.IsNullOrWhiteSpace(webBaseUrl))
            throw new ArgumentException("A web base URL is required.", nameof(webBaseUrl));
        if (string.IsNullOrWhiteSpace(clashSetId))
            throw new ArgumentException("A clash-set id is required.", nameof(clashSetId));

        var baseUrl = webBaseUrl.TrimEnd('/') + "/my/clash-sets/" + Uri.EscapeDataString(clashSetId);
        if (dependentCount <= 0)
            return new Result { Label = fallbackLabel, Url = baseUrl };

        return new Result
        {
            Label = string.Format(dependentCount == 1 ? singularFormat : pluralFormat, dependentCount),
            Url = baseUrl + "?updateMatrices=1",
            OpensUpdateWorkflow = true
        };
    }
}

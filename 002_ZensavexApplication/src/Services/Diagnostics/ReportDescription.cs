using System.Text.RegularExpressions;
using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>The person's own description of a problem: the secret warning and the issue summary.</summary>
public static partial class ReportDescription
{
    /// <summary>The longest issue summary, in characters.</summary>
    public const int MaxSummaryLength = 120;

    /// <summary>Whether the text carries something shaped like a token, key or password.</summary>
    public static bool LooksLikeSecret(string? text) =>
        !string.IsNullOrEmpty(text) && (ReportScrubber.TokenShape().IsMatch(text) || PasswordAssignment().IsMatch(text));

    /// <summary>
    /// The one line the developer's issue list shows: the first non-blank line of the description,
    /// scrubbed against the context, whitespace collapsed, cut at <see cref="MaxSummaryLength"/>.
    /// Null when there is no description.
    /// </summary>
    public static string? IssueSummaryOf(string description, ScrubContext context, PlaceholderMap placeholders)
    {
        var first = (description ?? string.Empty).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (first is null) return null;
        var scrubbed = Whitespace().Replace(new ReportScrubber(context, placeholders).ScrubDescription(first), " ").Trim();
        return scrubbed.Length <= MaxSummaryLength ? scrubbed : scrubbed[..(MaxSummaryLength - 1)].TrimEnd() + "…";
    }

    [GeneratedRegex(@"(?i)\b(?:password|passwd|pwd|secret|api[_-]?key|token)\s*[:=]\s*\S{6,}", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex PasswordAssignment();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Whitespace();
}

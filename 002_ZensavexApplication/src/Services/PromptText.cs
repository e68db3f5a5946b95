using System.Text;

namespace Zensavex.Application.Services;

/// <summary>
/// Shared sanitisation for issue/PR titles that land inside an agent prompt (spec 003 /
/// FR-020..FR-023) — one implementation, used by both
/// <see cref="Zensavex.Application.Services.SolveIssueService"/> and
/// <see cref="Zensavex.Application.Services.ReviewPullRequestService"/>, so the two flows can't drift
/// on what counts as safe to interpolate.
/// </summary>
internal static class PromptText
{
    /// <summary>
    /// Strips control characters, <c>"</c> (which can terminate the <c>"..."</c> the prompts wrap
    /// the title in) and <c>@</c> (profile-scoped resource import in both the Claude and Codex TUIs,
    /// spec 002 / FR-017) — keeping the result to a single, length-capped inline token
    /// (<paramref name="maxLen"/> characters). Returns <c>null</c> when nothing usable remains, so
    /// the caller renders its "no title available" fallback line instead of dangling quote characters
    /// (spec 003 / FR-022).
    /// </summary>
    public static string? SanitizeInline(string? text, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // A backslash is also dropped, so the result cannot carry an escape into the quoted
            // title.
            if (c is '"' or '@' or '\\')
                continue;
            // Control characters become spaces rather than vanishing, so words split by a newline
            // stay apart.
            sb.Append(char.IsControl(c) ? ' ' : c);
        }

        var cleaned = sb.ToString().Trim();
        if (cleaned.Length > maxLen)
            cleaned = cleaned[..maxLen].TrimEnd() + "…";
        // Whitespace-only input after stripping, e.g. "\"@\"", returns null rather than an empty
        // string.
        return cleaned.Length == 0 ? null : cleaned;
    }
}

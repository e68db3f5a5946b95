using System.Text;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Composes a pull/merge request's title/description from work already known or produced (spec 005 /
/// FR-020, FR-021) — grounded in the agent session's own title and its source/branch commits, no
/// model generation. Pure: subjects and titles in, prefill out (asserted without a process or a
/// network).
/// </summary>
/// <remarks>
/// <para><b>Title precedence</b>: the agent session's title → the source issue's title → the latest
/// commit's subject → a humanized branch name. The first non-empty one wins.</para>
/// <para>The fallback chain ends at a humanized branch name rather than an empty title:
/// <see cref="IPrPrefillProvider.BuildAsync"/> promises that the push happens first and the compose
/// runs after it, so a worktree with no commits yet (a fresh spec-003a issue branch) must still
/// prefill. A date-form or hash-form name yields nothing, because a title that was nothing but a date
/// would be worse than the empty state it replaces.</para>
/// <para>The body is the source commits' subjects as a bulleted list under a
/// <c>## Changes</c> heading, so the provider's own description reads without Zensavex alongside it —
/// which is how the PR becomes understandable rather than "just code" (ISSUE-016). Subjects the
/// chosen title already repeats are skipped (one commit, one line) and their bullets cannot quote
/// anything — unlike a model-written description these were never parsed as text, so there is no
/// second injection surface to guard beyond the provider's own Markdown.</para>
/// </remarks>
public static class PrPrefillComposer
{
    /// <summary>Short enough that a provider list shows the whole title (FR-020's "at most 80
    /// characters").</summary>
    public const int MaxTitleLength = 80;

    /// <summary>
    /// The agent session's title, the source issue's title, the latest source commit's subject, a
    /// humanized branch name (spec 005 / FR-020; the branch form is the ISSUE-004 reshape's
    /// addition) — in that order — trimmed; the remainder becomes the body. <paramref
    /// name="commitSubjects"/> is oldest first, as <see cref="IGitRunner.SubjectsSinceAsync"/>
    /// returns it, and may be empty; <paramref name="branchName"/> may be null.
    /// </summary>
    public static PrPrefill Compose(
        string? agentSessionTitle,
        string? sourceIssueTitle,
        IReadOnlyList<string>? commitSubjects,
        string? branchName)
    {
        // Subjects are normalised first so the title pick and the body de-duplication compare the
        // same strings.
        var subjects = NormalizeSubjects(commitSubjects);
        // The list is oldest first, so the last entry is the latest commit.
        var latest = subjects.Count > 0 ? subjects[^1] : null;
        var title = NormalizeTitle(agentSessionTitle)
                    ?? NormalizeTitle(sourceIssueTitle)
                    ?? latest
                    ?? HumanizeBranchName(branchName);
        // The body is built from the final title so a subject equal to it is not repeated.
        return new PrPrefill(title, ComposeBody(subjects, title));
    }

    /// <summary>
    /// <paramref name="raw"/> with every run of control characters and whitespace collapsed to one
    /// space, trimmed, and cut to <see cref="MaxTitleLength"/> (with an ellipsis when cut); null when
    /// nothing is left. The agent-session title and the latest commit's subject can both come from a
    /// command run inside the worktree and land directly in a user-editable, sent payload, so neither
    /// may carry a newline into the title — that would forge periods, "Changes"-style headers or table
    /// rows in the one line a provider shows. The cap counts the user's characters, not code points, so
    /// a decomposed accent or a skin tone is never split from its base character.
    /// </summary>
    public static string? NormalizeTitle(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var collapsed = CollapseToSingleLine(raw);
        return collapsed.Length == 0 ? null : Truncate(collapsed);
    }

    /// <summary>
    /// A title read out of a branch name, for a worktree with no commit or session title to offer
    /// (spec 005 / FR-021, the ISSUE-004 reshape adds this to the chain because
    /// <see cref="IPrPrefillProvider.BuildAsync"/> pushes first and can have nothing else to say).
    /// Zensavex's own <c>zensavex/folder/…</c> namespace is skipped — it carries nothing but an id — and so
    /// is a last segment without letters or one that is a bare hash. Only the last path segment is
    /// used; dashes, underscores and dots read as spaces, and a lowercase first letter is capitalised,
    /// so <c>feature/42-login-fix</c> becomes <c>42 login fix</c> and <c>login-fix</c> becomes
    /// <c>Login fix</c>.
    /// </summary>
    public static string? HumanizeBranchName(string? branchName)
    {
        if (string.IsNullOrWhiteSpace(branchName))
            return null;
        var trimmed = branchName.Trim();
        // Ordinal and case-sensitive: only the exact "zensavex/folder/" prefix is skipped.
        if (trimmed.StartsWith("zensavex/folder/", StringComparison.Ordinal))
            return null;
        // A trailing slash would otherwise leave an empty last segment, e.g. "fix/" keeps "fix".
        var segment = trimmed.TrimEnd('/');
        var slash = segment.LastIndexOf('/');
        if (slash >= 0)
            segment = segment[(slash + 1)..];
        if (segment.Length == 0)
            return null;
        // "20250115-143210" / "2025-01-15_10-32" carry no title (FR-021's data-only rule).
        if (!segment.Any(char.IsLetter))
            return null;
        // Six or more hex digits read as a hash, e.g. "a1b2c3d"; a shorter one like "face" passes
        // as a word.
        if (segment.Length >= 6 && segment.All(IsHexDigit))
            return null;
        // NormalizeTitle collapses the spaces left by "--" runs and applies the 80-character cap.
        var words = NormalizeTitle(segment.Replace('-', ' ').Replace('_', ' ').Replace('.', ' '));
        if (words is null)
            return null;
        return char.IsLower(words[0])
            ? char.ToUpperInvariant(words[0]) + words[1..]
            : words;
    }

    private static bool IsHexDigit(char c) =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    private static List<string> NormalizeSubjects(IReadOnlyList<string>? subjects)
    {
        var result = new List<string>();
        if (subjects is null)
            return result;
        foreach (var raw in subjects)
        {
            var normalized = NormalizeTitle(raw);
            if (normalized is not null)
                result.Add(normalized);
        }
        return result;
    }

    private static string? ComposeBody(IReadOnlyList<string> subjects, string title)
    {
        // Ordinal equality: a subject that differs from the title only in case stays in the body.
        var entries = subjects.Where(s => !string.Equals(s, title, StringComparison.Ordinal)).ToList();
        // Null rather than an empty heading when every subject was the title or there were none.
        if (entries.Count == 0)
            return null;
        var body = new System.Text.StringBuilder("## Changes\n");
        foreach (var subject in entries)
            body.Append("\n- ").Append(subject);
        return body.ToString();
    }

    /// <summary>Control characters and every whitespace run (vertical tab, non-breaking space, en quad
    /// and friends) become one space, so a title can't carry any line break into the provider's single
    /// displayed line. Format characters are dropped without a space: they render as nothing, so turning
    /// one into a space would put a blank where the user never typed one.</summary>
    private static string CollapseToSingleLine(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        var pendingSpace = false;
        foreach (var rune in s.EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
            {
                // A leading run sets nothing, so the result never starts with a space; a trailing
                // run is never flushed.
                pendingSpace = sb.Length > 0;
                continue;
            }
            // Format characters are dropped without ending a pending space, so the space still
            // appears before the next visible character.
            if (Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format)
                continue;
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(rune);
        }
        return sb.ToString();
    }

    /// <summary>Counts user characters: <see cref="MaxTitleLength"/> of them must share no grapheme with
    /// the ellipsis, or an emoji or an e + combining accent would be split — the caller's end-of-name
    /// test and the provider's own truncation both assume only whole title characters remain.</summary>
    private static string Truncate(string s)
    {
        var iterator = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var seen = 0;
        var cutAt = -1;
        while (iterator.MoveNext())
        {
            seen++;
            // Stops on the 81st text element; its start index is where the cut goes.
            if (seen == MaxTitleLength + 1)
            {
                cutAt = iterator.ElementIndex;
                break;
            }
        }
        // Text of 80 elements or fewer is returned unchanged; longer text becomes 80 elements,
        // trimmed, plus "…".
        return cutAt >= 0 ? (s[..cutAt].TrimEnd() + "…") : s;
    }
}

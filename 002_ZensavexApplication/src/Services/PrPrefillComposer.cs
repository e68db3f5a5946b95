using System.Globalization;
using System.Text;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Composes the title and body that the "Create pull request" flow pre-fills, so the modal doesn't
/// confront the user with a blank box.
/// </summary>
public static class PrPrefillComposer
{
    /// <summary>
    /// Title length cap, in text elements.
    /// </summary>
    public const int MaxTitleLength = 80;

    /// <summary>Builds the pre-fill. The title falls back from session to issue to newest commit to branch name; the body may be null.</summary>
    public static PrPrefill Compose(
        string? agentSessionTitle,
        string? sourceIssueTitle,
        IReadOnlyList<string>? commitSubjects,
        string? branchName)
    {
        var subjects = NormalizeSubjects(commitSubjects);
        // The last subject is taken as the newest, so callers must pass subjects oldest first.
        var newestCommit = subjects.Count > 0 ? subjects[^1] : null;

        // The title can still be null when every source is empty. ComposeBody then keeps every
        // subject.
        var title =
            NormalizeTitle(agentSessionTitle)
            ?? NormalizeTitle(sourceIssueTitle)
            ?? newestCommit
            ?? HumanizeBranchName(branchName);

        return new PrPrefill(title, ComposeBody(subjects, title));
    }

    /// <summary>
    /// Sanitizes a candidate title, or returns null when it has no content.
    ///
    /// <para>
    /// Control and whitespace runes become a single space, runs of them collapse, and leading and
    /// trailing ones are dropped, so a title is always one line: "Line one\nLine two" becomes
    /// "Line one Line two". Format characters are dropped. A title longer than
    /// <see cref="MaxTitleLength"/> text elements is cut and ends in a real ellipsis character.
    /// </para>
    /// </summary>
    public static string? NormalizeTitle(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var collapsed = CollapseToSingleLine(raw);
        return collapsed.Length == 0 ? null : Truncate(collapsed);
    }

    /// <summary>
    /// Turns a branch name into sentence-case words: takes the final path segment, replaces
    /// <c>- _ .</c> with spaces and sentence-cases.
    ///
    /// <para>Returns null for internal <c>zensavex/folder/...</c> branches and when the result carries
    /// no usable content: an empty segment, no letter at all, or six or more characters that are
    /// all hex digits.</para>
    /// </summary>
    public static string? HumanizeBranchName(string? branchName)
    {
        if (string.IsNullOrWhiteSpace(branchName))
        {
            return null;
        }

        // The internal-branch prefix is checked before the trailing slash is trimmed and the last
        // segment is taken.
        if (branchName.Trim().StartsWith("zensavex/folder/", StringComparison.Ordinal))
        {
            return null;
        }

        var trimmed = branchName.Trim().TrimEnd('/');

        var lastSlash = trimmed.LastIndexOf('/');
        if (lastSlash >= 0)
        {
            trimmed = trimmed[(lastSlash + 1)..];
        }

        if (trimmed.Length == 0)
        {
            return null;
        }

        if (!trimmed.Any(char.IsLetter))
        {
            return null;
        }

        // The letter check runs first, so this only rejects hex-only names. Example: "a1b2c3"
        // yields null, but "a1b2c" is humanized.
        if (trimmed.Length >= 6 && trimmed.All(IsHexDigit))
        {
            return null;
        }

        var spaced = trimmed.Replace('-', ' ').Replace('_', ' ').Replace('.', ' ');
        var result = NormalizeTitle(spaced);
        if (result is null)
        {
            return null;
        }

        // Only the first character is raised. "fix API login" becomes "Fix API login", with the
        // rest kept as written.
        return char.IsLower(result[0])
            ? char.ToUpperInvariant(result[0]) + result[1..]
            : result;
    }

    private static bool IsHexDigit(char c) =>
        c is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f');

    /// <summary>
    /// The commit subjects, each normalized as a title; those without content are dropped.
    /// </summary>
    private static List<string> NormalizeSubjects(IReadOnlyList<string>? subjects)
    {
        var result = new List<string>();
        if (subjects is null)
        {
            return result;
        }

        foreach (var raw in subjects)
        {
            var normalized = NormalizeTitle(raw);
            if (normalized is not null)
            {
                result.Add(normalized);
            }
        }
        return result;
    }

    /// <summary>
    /// The body: a "## Changes" header and one bullet per commit subject that differs from the
    /// title, in commit order. Null when nothing remains.
    /// </summary>
    private static string? ComposeBody(IReadOnlyList<string> subjects, string title)
    {
        // Subjects and title were normalized the same way, so an ordinal match drops every copy of
        // the subject used as the title. Example: ["Add x", "Fix y"] with title "Fix y" gives "##
        // Changes\n\n- Add x".
        var remaining = subjects.Where(s => !string.Equals(s, title, StringComparison.Ordinal)).ToList();
        if (remaining.Count == 0)
        {
            return null;
        }

        var builder = new StringBuilder("## Changes\n");
        foreach (var subject in remaining)
        {
            builder.Append("\n- ").Append(subject);
        }
        return builder.ToString();
    }

    private static string CollapseToSingleLine(string s)
    {
        var builder = new StringBuilder(s.Length);
        var pendingBreak = false;

        foreach (var rune in s.EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
            {
                // A space is only owed once text has been written. Leading whitespace is therefore
                // dropped, and a trailing run is never flushed.
                pendingBreak = builder.Length > 0;
                continue;
            }

            // Format characters are skipped without clearing a pending space, so they neither add
            // nor remove a separator.
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format)
            {
                continue;
            }

            if (pendingBreak)
            {
                builder.Append(' ');
                pendingBreak = false;
            }
            builder.Append(rune);
        }
        return builder.ToString();
    }

    private static string Truncate(string s)
    {
        // Counting text elements rather than chars keeps combining sequences and surrogate pairs
        // from being split.
        var elements = StringInfo.GetTextElementEnumerator(s);
        var count = 0;
        int? cutAt = null;

        while (elements.MoveNext())
        {
            count++;
            if (count == MaxTitleLength + 1)
            {
                // The cut falls at the start of element 81. A 100-element title keeps its first 80
                // elements, minus trailing spaces, plus "…". An 80-element title is returned
                // unchanged.
                cutAt = elements.ElementIndex;
                break;
            }
        }

        return cutAt is { } index ? s[..index].TrimEnd() + "…" : s;
    }
}

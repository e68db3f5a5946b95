using System;
using System.Collections.Generic;

namespace Zensavex.Domain.Dto;

/// <summary>
/// What to fetch for issues alongside their fields: every comment, the full
/// status timeline, neither (cheapest), or — the iterate-on-an-issue default —
/// both in one call. Comments and the timeline are what make an issue read
/// self-contained, so the caller picks the fetch rather than the tracker
/// adapter picking for it.
/// </summary>
/// <param name="Comments">Fetch every comment (body, author, timestamps).</param>
/// <param name="Changelog">Fetch the status timeline.</param>
public sealed record IssueReadOptions(bool Comments, bool Changelog)
{
    /// <summary>Fields only — no comments, no timeline.</summary>
    public static IssueReadOptions FieldsOnly { get; } = new(Comments: false, Changelog: false);

    /// <summary>Fields, every comment, and the full timeline.</summary>
    public static IssueReadOptions Everything { get; } = new(Comments: true, Changelog: true);
}

/// <summary>
/// A normalized issue: the tracker's dialect stripped away so an agent reads
/// the same shape whether it came from Jira, GitHub Issues, or GitLab. Optional
/// pieces are null rather than absent-by-omission, so the serialized JSON has a
/// stable set of keys for the CLI/MCP. Jira-specific concepts the other trackers
/// don't have — epics to filter by, sprints, story points, priorities, linked
/// issues, milestones — are deliberately left out; they arrive with whichever
/// capabilities genuinely span trackers.
/// </summary>
/// <param name="Key">The human key (Jira <c>ZENSAVEX-82</c>, GitHub <c>#1276</c>, GitLab <c>#42</c>) — what people say and what commands take.</param>
/// <param name="Id">The tracker's stable identifier (Jira's numeric id, GitHub's global node id, GitLab's iid), for when a request must be unambiguous.</param>
/// <param name="Summary">The issue title.</param>
/// <param name="Description">The body converted to plain text (Markdown), as the source wrote it; null when the issue has none.</param>
/// <param name="Status">The issue's current status, normalized across trackers.</param>
/// <param name="IssueTypeId">The tracker's id for the issue type, the stable value type-scoped configuration is keyed on (Jira numeric id, GitHub/GitLab label dialect); null when unreported. Threaded opaquely (ZENSAVEX-118); the domain never interprets it.</param>
/// <param name="IssueType">The issue type's name (Bug, Feature, Task/Subtask on Jira; Bug/Feature/Task/Subtask on GitHub/GitLab); null when unreported.</param>
/// <param name="IsSubtask">True when this issue is a subtask of another — the capability that drives subtask-skipping moves and subtask-context assembly.</param>
/// <param name="ProjectKey">The short project identifier the issue lives in (Jira project key; the GitHub/GitLab repository name).</param>
/// <param name="ProjectName">The project's display name; null when unreported.</param>
/// <param name="Assignee">Who is working the issue, if assigned.</param>
/// <param name="Reporter">Who filed the issue, if reported.</param>
/// <param name="Labels">The issue's labels/tags as the tracker spells them, empty when unlabeled.</param>
/// <param name="Created">When the issue was created (UTC), where the tracker reports it.</param>
/// <param name="Updated">When the issue was last updated (UTC), where reported.</param>
/// <param name="Url">A link to the issue on the tracker's web UI; null when none is known.</param>
/// <param name="Comments">The issue's comments, normalized & oldest→newest; always present, possibly empty. Covered by <see cref="CommentsRead"/> (ZENSAVEX-167).</param>
/// <param name="StatusChanges">The issue's status timeline, normalized & oldest→newest; always present, possibly empty. Covered by <see cref="ChangelogRead"/> (ZENSAVEX-167).</param>
/// <param name="LatestChangelogId">The newest <see cref="IssueStatusChange.Id"/> the tracker has for this issue — the authoritative "has a new status line landed" signal an adapter computes from its own latest-record read, independent of the fetch <see cref="IssueReadOptions"/> asked for and of <paramref name="StatusChanges"/>' window. Null whenever that query is unavailable or fails (e.g. Jira without the changelog expand asks nothing of the fetch, yet a null here still means "unknown", not "no lines").</param>
/// <param name="CommentsRead">True when every comment of the issue is in hand — the comments fetch ran and succeeded. A failed fetch (hydration error) leaves it false; the nav marker drain gates on this rather than inferring coverage from a non-empty list (ZENSAVEX-167).</param>
/// <param name="ChangelogRead">True when the whole status timeline is in hand. The changelog field is authored on the issue itself, so it rides the base fetch regardless of the requested <see cref="IssueReadOptions"/> and is true whenever the issue was read at all. If that changes, gate on the read options as <see cref="CommentsRead"/> gates on its comment fetch (ZENSAVEX-167).</param>
public sealed record IssueDetail(
    string Key,
    string Id,
    string? Summary,
    string? Description,
    IssueStatusInfo Status,
    string? IssueTypeId,
    string? IssueType,
    bool IsSubtask,
    string ProjectKey,
    string? ProjectName,
    IssuePerson? Assignee,
    IssuePerson? Reporter,
    IReadOnlyList<string> Labels,
    DateTimeOffset? Created,
    DateTimeOffset? Updated,
    string? Url,
    IReadOnlyList<IssueComment> Comments,
    IReadOnlyList<IssueStatusChange> StatusChanges,
    string? LatestChangelogId,
    bool CommentsRead,
    bool ChangelogRead);

/// <summary>
/// The outcome of searching issues with an arbitrary tracker-native query — JQL on Jira, the
/// GitHub/GitLab search dialect on those trackers. The raw query grammar stays the caller's: the
/// port defines the shape of the result, never the syntax of the question. Nothing truncates by
/// default — a caller asks for every matched issue by passing a null limit (ZENSAVEX-378).
/// <see cref="Total"/> is null <i>only</i> when the tracker reports no count (ZENSAVEX-87).
/// </summary>
/// <param name="Issues">The issues the query matched — the window of at most <c>limit</c>, or every match when the caller asked for all of them (ZENSAVEX-378).</param>
/// <param name="Total">How many issues the query matched in all, as the tracker reports it; null when the tracker reports no count.</param>
/// <param name="Truncated">True when the query matched more issues than <paramref name="Issues"/> holds, i.e. the caller asked for a bounded window and the tracker had more; false when everything the query matched was taken.</param>
public sealed record IssueSearchResult(
    IReadOnlyList<IssueDetail> Issues,
    int? Total,
    bool Truncated);

/// <summary>
/// A stranger comment already carrying a wf marker, surfaced as an untrusted advisory (ZENSAVEX-60):
/// a collaborator's note that happens to contain a marker-shaped line. The port covers the full
/// comment set (ZENSAVEX-167), so whether such comments exist doesn't depend on the fetch the detail
/// was built with or the width of its window. Metadata only — the comment's body never reaches the
/// agent.
/// </summary>
/// <param name="Id">The comment's stable id on the tracker.</param>
/// <param name="Url">A link to the comment on the tracker's web UI — what lets a person go look at it; null when the tracker offers none.</param>
/// <param name="Created">When the comment was written (UTC), where the tracker reports it.</param>
public sealed record IssueCommentRef(
    string Id,
    string? Url,
    DateTimeOffset? Created);

/// <summary>
/// The claim-marker token a comment body most naturally carries: <c>marker</c>, lowercased, every
/// character that is not <c>[A-Za-z0-9_]</c> collapsed to a single <c>-</c>, the ends trimmed — so
/// <c>@claude:implemented</c> becomes <c>claude-implemented</c>. It exists for writers (ZENSAVEX-161): a
/// claim line that embeds the <i>raw</i> marker carries <c>@</c>, which is a valid mention
/// character, so a tracker that autolinks mentions (GitHub) renders the writer's own claim comment
/// as a broken user link. Embedding this anchor instead keeps the evidence line readable; the marker
/// remains the discovery <i>find</i> string, and <see cref="IsIn"/> still matches the raw form.
/// Deterministic — the same marker always yields the same anchor — so a comment written today still
/// matches in a query weeks later. A marker with nothing else in it (all punctuation) yields an
/// empty anchor.
/// </summary>
public static class IssueCommentMarker
{
    /// <param name="marker">The marker text, e.g. <c>"@claude:implemented"</c>. Must not be null.</param>
    /// <returns>The mention-safe anchor form of <paramref name="marker"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="marker"/> is null.</exception>
    public static string AnchorOf(string marker)
    {
        // A null marker is rejected here rather than producing an anchor. IsIn screens out null
        // itself before it calls this.
        ArgumentNullException.ThrowIfNull(marker);
        // The anchor is never longer than the marker, so the builder is sized to the marker up
        // front.
        var chars = new System.Text.StringBuilder(marker.Length);
        foreach (var c in marker)
        {
            // Only ASCII letters, digits and '_' are kept. Any other character, including
            // non-ASCII letters, counts as a separator.
            if (char.IsAsciiLetterOrDigit(c) || c == '_')
            {
                chars.Append(c);
            }
            else if (chars.Length > 0 && chars[^1] != '-')
            {
                chars.Append('-');
            }
        }

        // Leading dashes can't occur, but a marker ending in punctuation leaves one trailing '-';
        // the trim removes it. A marker that is all punctuation comes out as an empty string.
        return chars.ToString().Trim('-');
    }

    /// <summary>
    /// Whether <paramref name="body"/> represents a claim of <paramref name="marker"/> — the raw
    /// <paramref name="marker"/> string or its <see cref="AnchorOf"/> anchor, the latter only at
    /// <i>name boundaries</i>. The raw form matches anywhere (today's rule, unchanged). The anchor
    /// is kebab-case, and characters like <c>_</c> are word characters inside it, so
    /// <c>claude-implemented</c> would otherwise match inside the longer claim
    /// <c>claude-implemented_by</c>: a bare-anchor comment would then false-match from <i>either</i>
    /// side (claiming the longer marker, or being read as a claim of the shorter). A match therefore
    /// requires the whole run of name characters around the anchor to be the anchor itself —
    /// <c>-claude-implemented</c>, <c>claude-implemented,</c> and a trailing newline all match, and
    /// so does a parenthesised suffix, which is name-neutral (ZENSAVEX-161 follow-up: a claim parenthetical
    /// such as <c>claude-N/A (release)</c> or <c>claude-implemented (foo-bar_baz)</c> must not be
    /// silently dropped from its own comment-lite count).</summary>
    public static bool IsIn(string body, string marker)
    {
        // A null/empty body or marker has nothing to match (counted as absent).
        if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(marker))
        {
            // An empty marker would otherwise match every body through Contains, so empty inputs
            // are reported as absent before any search.
            return false;
        }

        // The raw marker is accepted anywhere in the body with no boundary check. The boundary
        // rule applies only to the anchor form below.
        if (body.Contains(marker, StringComparison.Ordinal))
        {
            return true;
        }

        // The anchor is derived the same way writers derive it. That makes a claim line written
        // with AnchorOf findable here without storing anything extra.
        var anchor = AnchorOf(marker);
        // An all-punctuation marker yields an empty anchor. IndexOf of an empty string would match
        // at every position, so it is treated as no match instead.
        if (anchor.Length == 0)
        {
            return false;
        }

        // Each hit is checked on its own and the search resumes one character past it rather than
        // past the whole anchor, so a rejected hit inside a longer name doesn't hide a later
        // standalone one. In "xclaude-implemented claude-implemented" the first hit fails the
        // start test and the second matches. The search is ordinal, so case must agree exactly.
        for (var i = body.IndexOf(anchor, StringComparison.Ordinal); i >= 0; i = body.IndexOf(anchor, i + 1, StringComparison.Ordinal))
        {
            // A hit counts only if no name character sits before it. A letter, digit, '-' or '_'
            // there means the anchor is the tail of a longer name.
            var atStart = i == 0 || !IsNameChar(body[i - 1]);
            var end = i + anchor.Length;
            // The end test mirrors the start test. The length check comes first because reading
            // body[end] at the very end of the string would throw. A following space, comma,
            // newline or '(' ends the name, so "claude-implemented (release)" still matches.
            var atEnd = end == body.Length || !IsNameChar(body[end]);
            if (atStart && atEnd)
            {
                return true;
            }
        }

        // Every occurrence touched a longer name on at least one side, so none counts as a claim.
        return false;
    }

    /// <summary>Whether <paramref name="c"/> could be part of a claim-marker name — a letter, digit,
    /// <c>-</c> or <c>_</c> — so a name run that continues past either side of an anchor occurrence
    /// means the anchor is only part of a longer name.</summary>
    private static bool IsNameChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_';
}

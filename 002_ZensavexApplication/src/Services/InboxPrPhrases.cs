namespace Zensavex.Application.Services;

/// <summary>
/// Shared phrasing for the PR activity clauses (<c>docs/specifications/25-inbox-pr-notifications.md</c> §5.1
/// item 2, §8). The desktop announcements and the Inbox "Updates" badge (spec §8) use the same clauses — the
/// badge's strings must stay byte-identical to the announcement text.
/// </summary>
public static class InboxPrPhrases
{
    /// <summary>The Merge clause of a green-and-mergeable pull request (PR-surfaces spec §7 R8). Badge-only:
    /// it never reaches an announcement (PR-surfaces D4).</summary>
    public const string RequiredApprovalsMet = "Required approvals met";

    /// <summary>
    /// Joins names: "A", "A and B", "A, B and C" (spec §5.1 item 2).
    /// </summary>
    public static string Join(IReadOnlyList<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>
    /// With no names, "By" adds nothing, so the result reads "Changes requested".
    /// </summary>
    public static string ChangesRequestedBy(IReadOnlyList<string> names) => "Changes requested" + By(names);

    public static string ApprovedBy(IReadOnlyList<string> names) => "Approved" + By(names);

    /// <summary>
    /// Example: count 1 reads "1 comment left"; count 3 with names A and B reads "3 comments left
    /// by A and B".
    /// </summary>
    public static string CommentsLeftBy(int count, IReadOnlyList<string> names) =>
        $"{count} comment{(count == 1 ? string.Empty : "s")} left" + By(names);

    public static string RepliedToYou(string actor) => actor + " replied to you";

    public static string MentionedYou(string actor) => actor + " mentioned you";

    /// <summary>
    /// The count wording for two or more checks keeps long check-name lists out of the badge and
    /// toast text.
    /// </summary>
    public static string CheckFailed(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "Checks failed",
        1 => names[0] + " failed",
        _ => $"{names.Count} checks failed",
    };

    public static string CheckRecovered(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "Checks recovered",
        1 => names[0] + " recovered",
        _ => $"{names.Count} checks recovered",
    };

    public static string MergedBy(string actor) => "Merged by " + actor;

    public static string ClosedBy(string actor) => "Closed by " + actor;

    public static string ReviewRequestedBy(string author) => "Review requested by " + author;

    /// <summary>
    /// An empty list adds no suffix, so callers never produce a dangling " by ".
    /// </summary>
    private static string By(IReadOnlyList<string> names) => names.Count == 0 ? string.Empty : " by " + Join(names);
}

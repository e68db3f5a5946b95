using System.Text.RegularExpressions;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Validation;

/// <summary>
/// The ticket references a worktree can carry: a tracker key such as <c>AB-1234</c> or an issue
/// number such as <c>#42</c> (surrounding blanks ignored). The branch a ticket names is derived here,
/// so the app, the service and the command line agree on it.
/// </summary>
public static partial class TicketRefValidator
{
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*-[0-9]+$")]
    private static partial Regex TrackerKey();

    [GeneratedRegex(@"^#[0-9]+$")]
    private static partial Regex IssueNumber();

    /// <summary>True for <c>AB-1234</c> or <c>#42</c>.</summary>
    public static bool IsValid(string? ticketRef)
    {
        if (string.IsNullOrWhiteSpace(ticketRef))
        {
            return false;
        }
        var text = ticketRef.Trim();
        return TrackerKey().IsMatch(text) || IssueNumber().IsMatch(text);
    }

    /// <summary>
    /// The branch for a valid reference: a tracker key upper-cased (<c>ab-12</c> gives <c>AB-12</c>),
    /// an issue number without its <c>#</c>, which a shell would read as a comment (<c>#42</c> gives
    /// <c>issue-42</c>).
    /// </summary>
    public static string NormalizeBranchName(string ticketRef)
    {
        var text = ticketRef.Trim();
        return IssueNumber().IsMatch(text) ? "issue-" + text[1..] : text.ToUpperInvariant();
    }

    /// <summary>An issue number is GitHub's; a tracker key is read as Jira's; anything else is unknown.</summary>
    public static TicketRefProvider InferProvider(string ticketRef)
    {
        var text = ticketRef.Trim();
        if (IssueNumber().IsMatch(text))
        {
            return TicketRefProvider.GitHub;
        }
        return TrackerKey().IsMatch(text) ? TicketRefProvider.Jira : TicketRefProvider.Unknown;
    }
}

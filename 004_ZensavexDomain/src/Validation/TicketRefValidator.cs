using System.Text.RegularExpressions;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Validation;

/// <summary>
/// The ticket reference forms a worktree can be started from: a tracker key such as <c>AB-1234</c>
/// or an issue number such as <c>#42</c>.
/// </summary>
public static partial class TicketRefValidator
{
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*-[0-9]+$")]
    private static partial Regex KeyPattern();

    [GeneratedRegex(@"^#[0-9]+$")]
    private static partial Regex NumberPattern();

    public static bool IsValid(string? ticketRef)
    {
        if (string.IsNullOrWhiteSpace(ticketRef)) return false;
        var value = ticketRef.Trim();
        return KeyPattern().IsMatch(value) || NumberPattern().IsMatch(value);
    }

    /// <summary>
    /// The branch a ticket reference names: the key as written in upper case (<c>ab-12</c> gives
    /// <c>AB-12</c>), or <c>issue-42</c> for <c>#42</c>, since a branch cannot start with '#'.
    /// </summary>
    public static string NormalizeBranchName(string ticketRef)
    {
        var value = ticketRef.Trim();
        return NumberPattern().IsMatch(value) ? "issue-" + value[1..] : value.ToUpperInvariant();
    }

    /// <summary>
    /// <c>#42</c> is a GitHub issue number; a key is taken for a Jira key. The key format alone can't
    /// tell Jira from other trackers, so anything else stays Unknown.
    /// </summary>
    public static TicketRefProvider InferProvider(string ticketRef)
    {
        var value = ticketRef.Trim();
        if (NumberPattern().IsMatch(value)) return TicketRefProvider.GitHub;
        if (KeyPattern().IsMatch(value)) return TicketRefProvider.Jira;
        return TicketRefProvider.Unknown;
    }
}

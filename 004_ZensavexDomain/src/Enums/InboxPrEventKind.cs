/*
 * Events on an inbox pull request, numbered 1 to 10, from review requests through merge or close.
 */
namespace Zensavex.Domain.Enums;

public enum InboxPrEventKind
{
    ReviewRequested = 1,
    ChangesRequested = 2,
    Approved = 3,
    Commented = 4,
    Mention = 5,
    CheckFailed = 6,
    CheckRecovered = 7,
    PostMergeCheckFailed = 8,
    Merged = 9,
    Closed = 10
}

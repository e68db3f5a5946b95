/*
 * Why a pull request is in the inbox; IInboxPullRequestRepository.ListOpenForAccountAsync filters
 * by it.
 */
namespace Zensavex.Domain.Enums;

public enum InboxPrReason
{
    ReviewRequested = 1,
    Mine = 2,
    Mentioned = 3
}

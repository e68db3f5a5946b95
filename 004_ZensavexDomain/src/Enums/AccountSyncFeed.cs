/*
 * Feeds an account syncs, numbered from one; IAccountSyncProblemStore keys its rows by account and
 * this feed.
 */
namespace Zensavex.Domain.Enums;

public enum AccountSyncFeed
{
    PullRequests = 1,
    Tasks = 2,
    PrActivity = 3
}

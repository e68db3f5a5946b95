/*
 * Kinds of sync problem passed to IAccountSyncProblemStore.RecordAsync, numbered from one.
 */
namespace Zensavex.Domain.Enums;

public enum AccountSyncProblemKind
{
    TokenRefused = 1,
    NoAccess = 2,
    RateLimited = 3
}

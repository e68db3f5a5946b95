using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

/// <inheritdoc cref="IAccountSyncProblemStore" />
internal sealed class AccountSyncProblemStore : IAccountSyncProblemStore
{
    private readonly ZensavexDbContext _db;

    public AccountSyncProblemStore(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<AccountSyncProblem>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Projected into fresh instances, so the returned rows are not tracked and are not shared with the
        // context's identity map.
        return await _db.AccountSyncProblems
            .OrderBy(p => p.IntegrationAccountId)
            .ThenBy(p => p.Feed)
            .Select(p => new AccountSyncProblem
            {
                Id = p.Id,
                IntegrationAccountId = p.IntegrationAccountId,
                Feed = p.Feed,
                Kind = p.Kind,
                Resource = p.Resource,
                OccurredAt = p.OccurredAt,
                RetryAt = p.RetryAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces an existing (account, feed) row in place, keeping its original Id; the freshly
    /// generated Guid is used only when the row is new. Enums are stored as their integer values.
    /// </summary>
    public Task RecordAsync(Guid accountId, AccountSyncFeed feed, AccountSyncProblemKind kind, string resource,
        DateTime occurredAt, DateTime? retryAt, CancellationToken cancellationToken = default)
    {
        // One statement, no read-first: the (account, feed) unique index makes the upsert atomic, so a concurrent
        // record and clear interleave per statement with no lost update.
        return _db.Database.ExecuteSqlInterpolatedAsync(
            $@"INSERT INTO account_sync_problems
    (""Id"", ""IntegrationAccountId"", ""Feed"", ""Kind"", ""Resource"", ""OccurredAt"", ""RetryAt"")
VALUES
    ({Guid.NewGuid()}, {accountId}, {(int)feed}, {(int)kind}, {resource}, {occurredAt}, {retryAt})
ON CONFLICT(""IntegrationAccountId"", ""Feed"") DO UPDATE SET
    ""Kind"" = excluded.""Kind"",
    ""Resource"" = excluded.""Resource"",
    ""OccurredAt"" = excluded.""OccurredAt"",
    ""RetryAt"" = excluded.""RetryAt"";",
            cancellationToken);
    }

    /// <summary>
    /// A row that vanishes between the check and the delete is harmless: the delete then matches
    /// nothing. A row inserted in that window survives until the next clear.
    /// </summary>
    public async Task ClearAsync(Guid accountId, AccountSyncFeed feed, CancellationToken cancellationToken = default)
    {
        // The guard spares the DELETE (and its write lock) on the success path, which is the common case.
        if (!await _db.AccountSyncProblems.AnyAsync(
                p => p.IntegrationAccountId == accountId && p.Feed == feed, cancellationToken))
        {
            return;
        }

        // Runs directly against the database, bypassing the change tracker, so tracked instances
        // of the deleted row are not updated.
        await _db.AccountSyncProblems
            .Where(p => p.IntegrationAccountId == accountId && p.Feed == feed)
            .ExecuteDeleteAsync(cancellationToken);
    }
}

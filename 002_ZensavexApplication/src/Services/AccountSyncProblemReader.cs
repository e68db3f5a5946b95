using Zensavex.Application.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// The recorded sync problems of every account, joined to the account's provider and name for the
/// accounts settings page. Problems of an account that no longer exists are left out.
/// </summary>
public sealed class AccountSyncProblemReader(IAccountSyncProblemStore store, ZensavexDbContext db) : IAccountSyncProblemReader
{
    private readonly IAccountSyncProblemStore _store = store;
    private readonly ZensavexDbContext _db = db;

    public async Task<IReadOnlyList<AccountSyncProblemInfo>> ListSyncProblemsAsync(CancellationToken cancellationToken = default)
    {
        var problems = await _store.ListAsync(cancellationToken);
        var accounts = await _db.IntegrationAccounts.AsNoTracking()
            .Select(a => new { a.Id, a.Provider, a.DisplayName })
            .ToDictionaryAsync(a => a.Id, cancellationToken);
        return problems
            .Where(p => accounts.ContainsKey(p.IntegrationAccountId))
            .Select(p =>
            {
                var account = accounts[p.IntegrationAccountId];
                return new AccountSyncProblemInfo(
                    p.IntegrationAccountId, account.Provider, account.DisplayName,
                    p.Feed, p.Kind, p.Resource ?? string.Empty, p.OccurredAt, p.RetryAt);
            })
            .ToList();
    }
}

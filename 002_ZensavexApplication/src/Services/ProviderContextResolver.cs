using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// Pairs a connected account row with its stored secret and the registered provider (IPC-005) —
/// so a screen that picked an account from its picker works against that account, not the first
/// connected provider of a kind.
/// </summary>
public sealed class ProviderContextResolver : IProviderContextResolver
{
    private readonly ZensavexDbContext _db;
    private readonly IIntegrationAccountService _accounts;
    private readonly IEnumerable<IProvider> _providers;

    public ProviderContextResolver(
        ZensavexDbContext db,
        IIntegrationAccountService accounts,
        IEnumerable<IProvider> providers)
    {
        _db = db;
        _accounts = accounts;
        _providers = providers;
    }

    /// <summary>Look an account up by id and resolve its context — the common path after a picker.</summary>
    public async Task<ProviderContext> ResolveByAccountIdAsync(
        Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        // FindAsync may return a tracked entity without a database round trip when it is already
        // loaded.
        var account = await _db.IntegrationAccounts.FindAsync([integrationAccountId], cancellationToken)
            ?? throw new KeyNotFoundException(
                "The selected account is no longer available. Choose another account or reconnect it in Settings > Accounts.");
        return await ResolveForAccountAsync(account, cancellationToken);
    }

    public async Task<ProviderContext> ResolveForAccountAsync(
        IntegrationAccount account, CancellationToken cancellationToken = default)
    {
        // The first registered provider of the account's kind is used; a kind with none registered
        // throws.
        var provider = _providers.FirstOrDefault(p => p.Kind == account.Provider)
            ?? throw new InvalidOperationException($"No provider registered for {account.Provider}.");
        // A row whose secret is gone throws rather than returning a context with no token.
        var token = await _accounts.GetTokenAsync(account.Id, cancellationToken)
            ?? throw new InvalidOperationException(
                "Credentials are missing for the selected account. Reconnect it in Settings > Accounts.");
        // The login (the display name where none is stored) and the display name; the last argument is always null here.
        var user = new ProviderUser(
            account.UserExternalId, string.IsNullOrEmpty(account.UserLogin) ? account.DisplayName : account.UserLogin, account.UserEmail, account.DisplayName, null);
        return new ProviderContext(provider, account, token, user);
    }
}

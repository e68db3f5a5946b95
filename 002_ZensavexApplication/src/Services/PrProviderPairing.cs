using System.Text;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// The provider, token and host the action/diff/merge-preview services must use — resolved to
/// the PINNED account rather than "first GitHub account, else first account".
/// </summary>
internal sealed record PrProviderPair(IProvider Provider, string Token, string? BaseUrl, string RemoteUrl)
{
    /// <summary>
    /// This replaces the generated record printer, so ToString and logging show *** instead of the
    /// token. Any member added to the record must be appended here by hand.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Provider = ").Append(Provider);
        builder.Append(", Token = ***");
        builder.Append(", BaseUrl = ").Append(BaseUrl);
        builder.Append(", RemoteUrl = ").Append(RemoteUrl);
        // Returning true tells the record's ToString that members were written.
        return true;
    }
}

internal static class PrProviderPairing
{
    public static async Task<PrProviderPair> ResolveAsync(
        IntegrationAccount account,
        Repository repo,
        IEnumerable<IProvider> providers,
        IIntegrationAccountService accounts,
        CancellationToken cancellationToken)
    {
        // The provider is resolved before the token is read, so an unregistered kind fails without
        // touching stored credentials.
        var provider = providers.FirstOrDefault(p => p.Kind == account.Provider)
            ?? throw new InvalidOperationException(
                $"No provider registered for {account.Provider}.");

        var token = await accounts.GetTokenAsync(account.Id, cancellationToken)
            ?? throw new InvalidOperationException(
                "Credentials are missing for the selected account. Reconnect it in Settings > Accounts.");

        var remoteUrl = RemoteUrlFor(account, repo);
        return new PrProviderPair(provider, token, account.BaseUrl, remoteUrl);
    }

    /// <summary>
    /// The remote the call acts on: the repository's picked remote, checked against the account.
    ///
    /// <para>
    /// Throws when the repository has no remote, or when the remote is recognized as served by a
    /// different provider than the account's — otherwise every PR action would fail against the
    /// wrong host.
    /// </para>
    /// </summary>
    public static string RemoteUrlFor(IntegrationAccount account, Repository repo)
    {
        var remoteUrl = PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson);
        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            throw new InvalidOperationException("Repository has no configured remote URL.");
        }

        var remoteProvider = PrRemoteUrlHelper.IdentifyProvider(remoteUrl);
        // A remote whose provider can't be identified is used as is. Only a remote positively
        // recognized as another provider's is rejected.
        if (remoteProvider is { } serving && serving != account.Provider)
        {
            throw new InvalidOperationException(
                $"Account '{account.DisplayName}' ({account.Provider}) cannot open pull requests for " +
                $"'{remoteUrl}'. That remote is served by {serving}. " +
                $"Connect a matching account in Settings > Accounts.");
        }

        return remoteUrl;
    }
}

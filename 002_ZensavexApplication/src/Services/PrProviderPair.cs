using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// The two things every hosted-PR call needs and nothing else: the ONE
/// registered provider for the account's host kind, and that account's own
/// stored token, together with the account's host override and the
/// repository remote that belongs to that host.
/// </summary>
/// <param name="Provider">The registered provider of the account's host kind.</param>
/// <param name="Token">The account's decrypted token.</param>
/// <param name="BaseUrl">
/// The account's connection host override (self-hosted GitLab / GHES), or <c>null</c>
/// for the provider's public host. Read off the account, NOT guessed from the remote URL.
/// </param>
/// <param name="RemoteUrl">
/// The selected repository's remote that the account's host serves.
/// </param>
internal sealed record PrProviderPair(
    IProvider Provider, string? Token, string? BaseUrl, string? RemoteUrl);

/// <summary>
/// Resolves an account + repository into a <see cref="PrProviderPair"/>.
/// </summary>
internal static class PrProviderPairing
{
    /// <summary>
    /// The ONE place a caller turns "this account, this repo" into a
    /// connected provider and its remote, so the token guard and the mismatch
    /// check below apply everywhere.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// No registered provider serves the account's host kind, the account holds
    /// no token, the repository has no remote, or the selected remote belongs to
    /// a DIFFERENT host.
    /// </exception>
    public static async Task<PrProviderPair> ResolveAsync(
        IntegrationAccount account,
        Repository repo,
        IEnumerable<IProvider> providers,
        IIntegrationAccountService accounts,
        CancellationToken cancellationToken)
    {
        // The first provider whose Kind matches wins; if several are registered for one kind, the
        // later ones are never used.
        var provider = providers.FirstOrDefault(p => p.Kind == account.Provider)
            ?? throw new InvalidOperationException(
                $"No provider registered for {account.Provider}.");

        // The token lookup runs before the remote check, so an account with no stored token fails
        // with the reconnect message even when the repository also lacks a remote or points at
        // another host.
        var token = await accounts.GetTokenAsync(account.Id, cancellationToken)
            ?? throw new InvalidOperationException(
                "Credentials are missing for the selected account. Reconnect it in Settings > Accounts.");

        // BaseUrl comes from the account rather than the remote, so a self-hosted override still
        // applies when the remote's host goes unrecognised.
        return new PrProviderPair(provider, token, account.BaseUrl,
            RemoteUrlFor(account, repo));
    }

    /// <summary>
    /// The remote URL a request to <paramref name="account"/>'s host for
    /// <paramref name="repo"/> uses, after proving the two agree.
    /// </summary>
    /// <remarks>
    /// The remote is picked through <see cref="PrRemoteUrlHelper.PickRemoteUrl"/>
    /// from <see cref="Repository.RemotesJson"/>; the host is chosen by the
    /// ACCOUNT, and a remote recognisably served by another host is rejected.
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// The repository has no remote, or the remote belongs to a DIFFERENT host.
    /// </exception>
    public static string RemoteUrlFor(IntegrationAccount account, Repository repo)
    {
        // A whitespace-only pick counts as no remote, the same as null or empty.
        var remoteUrl = PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson);
        if (string.IsNullOrWhiteSpace(remoteUrl))
            throw new InvalidOperationException("Repository has no configured remote URL.");

        // A known, DIFFERENT host is a client/service mismatch, not a transport
        // problem. `IdentifyProvider` can't see an unrecognised custom host
        // (self-hosted GitHub Enterprise, or a GitLab fork off
        // GitLabProvider.GetKind's host list) so it stays null there and the
        // provider itself remains the final guard.
        var identified = PrRemoteUrlHelper.IdentifyProvider(remoteUrl);
        // Reject only a remote whose host is positively recognised as another kind; a null
        // identification passes, because self-hosted hosts can't be told apart from the URL and
        // the provider call decides them.
        if (identified is not null && identified != account.Provider)
            throw new InvalidOperationException(
                $"Account '{account.DisplayName}' ({account.Provider}) cannot open pull requests for " +
                $"'{remoteUrl}'. That remote is served by {identified}. " +
                "Connect a matching account in Settings > Accounts.");

        // The remote is returned exactly as picked, with no normalisation, so the same string that
        // passed the host check is the one the provider receives.
        return remoteUrl;
    }
}

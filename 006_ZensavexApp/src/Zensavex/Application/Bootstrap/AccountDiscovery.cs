using Zensavex.Application.Dto;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Bootstrap;

// Written from their callers (FoundAccountsViewModel, FoundAccountRowViewModel and the onboarding
// code-host page): the sign-ins already on this machine that an account could be connected from.

/// <summary>How far a found sign-in is from being connected.</summary>
public enum FoundSignInState
{
    /// <summary>Connecting needs nothing more: the sign-in names its host and works.</summary>
    Ready,
    /// <summary>The sign-in names the user but not the organization (Azure DevOps); the row asks for it.</summary>
    NeedsOrganization,
    /// <summary>The tool holds the sign-in but says it no longer works.</summary>
    SignedOut,
}

/// <summary>Where a sign-in was found and how Zensavex would read its credential again (never the secret itself).</summary>
public sealed record FoundSignIn(string Source, string? Host, LinkedCredentialLocator? Locator);

/// <summary>
/// One account a found sign-in would connect: the provider, who, where, and whether an integration
/// account for it already exists.
/// </summary>
public sealed record DiscoveredAccount(
    ProviderKind Kind,
    string? Login,
    string? BaseUrl,
    string Source,
    FoundSignInState State,
    FoundSignIn Found,
    string? Note = null,
    Guid? ConnectedAccountId = null)
{
    public bool IsConnected => ConnectedAccountId is not null;
}

/// <summary>Finds sign-ins on this machine and connects the one the user picks, as a linked account.</summary>
public interface IAccountDiscoveryService
{
    Task<IReadOnlyList<DiscoveredAccount>> DiscoverAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Connects <paramref name="account"/> through its locator; <paramref name="organizationUrl"/> is the
    /// address typed for a sign-in that could not name one.
    /// </summary>
    Task<IntegrationAccountListItem> ConnectAsync(
        DiscoveredAccount account, string? organizationUrl, CancellationToken cancellationToken = default);
}

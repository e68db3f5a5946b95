using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// A column's display model for one code-host account during the bootstrap / link flow -- the persisted
/// account's id, provider flavor, display name, and base URL (blank means the provider default).
/// </summary>
/// <remarks>
/// Deliberately a lean projection, not <c>Zensavex.Domain.Entities.ProviderAccount</c> -- the token and its
/// protection domain never leave the persisted account.
/// </remarks>
public sealed record CodeHostAccount(System.Guid AccountId, ProviderKind Kind, string DisplayName, string BaseUrl)
{
    /// <summary>
    /// The provider's user-facing name (e.g. <c>"GitHub"</c>) -- what the git-command preview shows when a
    /// clone/link runs under this account.
    /// </summary>
    public string ProviderName => CodeHostKinds.NameOf(Kind);
}

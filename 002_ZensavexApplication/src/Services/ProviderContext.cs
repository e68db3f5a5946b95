using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// The resolved things every hosted-provider operation needs: the provider, the account,
/// the secret on it, and the authenticated identity the token belongs to, if known.
/// </summary>
public sealed record ProviderContext(
    IProvider Provider,
    Domain.Entities.IntegrationAccount Account,
    string Token,
    ProviderUser? Me);

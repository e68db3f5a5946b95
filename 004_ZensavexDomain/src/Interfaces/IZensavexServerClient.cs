using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Everything Zensavex says to another Zensavex server over the wire: discovery,
/// the two OpenID Connect documents, code-to-token, refresh, revocation, and
/// version-checked API calls. No storage, no timers, no UI — the coordinator
/// (Zensavex.Core) owns all three and keeps them testable without a socket.
/// </summary>
public interface IZensavexServerClient
{
    /// <summary>
    /// Fetches ZensavexDiscoveryResponse. A missing document, a non-2xx status,
    /// malformed JSON, or a schemaVersion change all surface as
    /// ZensavexServerDiscoveryException, never mixed with transport faults.
    /// </summary>
    Task<ZensavexServerDiscovery> GetDiscoveryAsync(ZensavexServerOrigin origin, CancellationToken cancellationToken = default);

    /// <summary>
    /// A separate call from discovery, taking the same origin.
    /// </summary>
    Task<ZensavexServerOpenIdConfiguration> GetOpenIdConfigurationAsync(
        ZensavexServerOrigin origin,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// authorization_code grant. codeVerifier is always supplied — pure OAuth
    /// with client_secret is deliberately unsupported (desktop client, the
    /// copy-out flow issues the code and PKCE challenge itself). A 2xx with a
    /// missing refresh_token is non-conforming and surfaces as a token failure.
    /// </summary>
    Task<ZensavexServerTokenResponse> RedeemCodeAsync(
        Uri tokenEndpoint,
        string clientId,
        string code,
        string codeVerifier,
        Uri redirectUri,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// refresh_token grant (ADR 0027 item 12).
    /// invalid_grant surfaces as a dedicated cause because a revocation of an
    /// account Zensavex is unlinked has already succeeded from the user's view.
    /// </summary>
    Task<ZensavexServerTokenResponse> RefreshAsync(
        Uri tokenEndpoint,
        string clientId,
        string refreshToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// tokenTypeHint tells the server which token kind is being revoked.
    /// </summary>
    Task RevokeAsync(Uri revocationEndpoint, string clientId, string token, string tokenTypeHint, CancellationToken cancellationToken = default);

    /// <summary>
    /// One version-checked API call. Versions outside the supported range fail
    /// before any network I/O; a 401 always carries a document and surfaces as
    /// HttpStatusException (ADR 0025).
    /// </summary>
    Task<ZensavexServerApiResponse> SendAsync(
        ZensavexServerApiRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}

namespace Zensavex.Domain.Dto;

/// <summary>
/// Validated OpenID Connect discovery metadata (the subset revocation-capable
/// desktop sign-out and the authorization-code + PKCE flow need, RFC 8414/OIDC
/// Discovery): endpoints over HTTPS and the code-challenge method list.
/// </summary>
public sealed record ZensavexServerOpenIdConfiguration(
    string Issuer,
    string AuthorizationEndpoint,
    string TokenEndpoint,
    string? RevocationEndpoint,
    IReadOnlyList<string> CodeChallengeMethods,
    bool IssParameterSupported);

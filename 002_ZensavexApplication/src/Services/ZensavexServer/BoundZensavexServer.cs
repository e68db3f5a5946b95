namespace Zensavex.Application.Services.ZensavexServer;

using Zensavex.Domain.ValueObjects;

/// <summary>
/// A Zensavex server this Zensavex has checked: discovered at an origin, with an OpenID Connect
/// configuration whose answers were verified against that origin.
/// </summary>
/// <remarks>
/// This is what a sign-in stores and the authenticated client uses from then on. The discovery's
/// Links are deliberately absent here.
/// </remarks>
/// <param name="Origin">What was typed.</param>
/// <param name="Issuer">The server's identity, checked against Origin.</param>
/// <param name="ApiRoot">Where its function catalogue is, checked against Origin.</param>
/// <param name="AuthorizationEndpoint">Where the person signs in, checked against Origin.</param>
/// <param name="TokenEndpoint">Where codes and tokens are exchanged, checked against Origin.</param>
/// <param name="RevocationEndpoint">Where tokens are revoked, checked against Origin.</param>
/// <param name="ClientId">The client identifier this Zensavex registers as.</param>
/// <param name="RedirectHosts">The loopback hosts the server will accept back.</param>
/// <param name="RedirectPath">The callback path.</param>
/// <param name="DisplayName">What the server calls itself.</param>
/// <param name="InstanceId">The server's identity for this instance.</param>
/// <param name="Features">Which capabilities the server has chosen to offer.</param>
public sealed record BoundZensavexServer(
    ZensavexServerOrigin Origin,
    string Issuer,
    Uri ApiRoot,
    Uri AuthorizationEndpoint,
    Uri TokenEndpoint,
    Uri? RevocationEndpoint,
    string ClientId,
    IReadOnlyList<string> RedirectHosts,
    string RedirectPath,
    string DisplayName,
    string InstanceId,
    IReadOnlyList<string> Features)
{
    /// <summary>Whether the server offers triggers.</summary>
    public bool OffersTriggers => this.Features.Contains("triggers", StringComparer.Ordinal);

    /// <summary>
    /// The absolute URI of a relative API path.
    /// </summary>
    /// <param name="relativePath">Relative to the API root: no leading slash, no traversal.</param>
    /// <returns>The constructed URI.</returns>
    public Uri Api(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        string p = relativePath;
        // This rejects anything that could leave the API root or change its meaning: an absolute
        // path, traversal, a backslash, an empty segment, a fragment, a scheme or port colon, and
        // percent-encoding that could hide any of these.
        if (p.StartsWith('/')
            || p.Contains("..", StringComparison.Ordinal)
            || p.Contains('\\', StringComparison.Ordinal)
            || p.Contains("//", StringComparison.Ordinal)
            || p.Contains('#', StringComparison.Ordinal)
            || p.Contains(':', StringComparison.Ordinal)
            || p.Contains('%', StringComparison.Ordinal))
        {
            throw new ArgumentException("An API path is a plain path below the API root.", nameof(relativePath));
        }

        return new Uri(this.ApiRoot.AbsoluteUri.TrimEnd('/') + "/" + p, UriKind.Absolute);
    }
}

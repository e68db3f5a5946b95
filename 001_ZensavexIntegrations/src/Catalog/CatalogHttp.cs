using System.Collections.Frozen;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Zensavex.Integrations.Http;

namespace Zensavex.Integrations.Catalog;

/// <summary>
/// The named connections the catalog core sends its reads on — the anonymous one and the GitHub-authenticated
/// one — each policy-bound and private-network-guarded at the connection layer.
/// </summary>
/// <remarks>
/// Every request is refused unless it names a host in its client's allowlist, and a bearer token is only ever
/// sent to its client's token host.
/// </remarks>
internal static class CatalogHttp
{
    /// <summary>
    /// Client names key both the factory registration and PolicyFor; a name outside these two
    /// throws there.
    /// </summary>
    public const string AnonymousClientName = "zensavex-catalog-anon";

    public const string GitHubClientName = "zensavex-catalog-github";

    /// <summary>The Claude API host.</summary>
    /// <remarks>
    /// The anonymous client's hosts are exactly what its fetchers hit. A further host lands in its allowlist by
    /// being *added*, deliberately, rather than by arriving with its own <see cref="HttpClient"/>: the list is
    /// held in one place.
    /// </remarks>
    public const string AnthropicApiHost = "api.anthropic.com";

    /// <summary>The feature-availability statistics host.</summary>
    public const string StatsHost = "storage.googleapis.com";

    /// <summary>The public bundled catalogue's host — read straight, anonymously, because there is no user's GitHub connection to spend.</summary>
    public const string RawHost = "raw.githubusercontent.com";

    /// <summary>The source-archive host.</summary>
    public const string CodeloadHost = "codeload.github.com";

    /// <summary>The one GitHub host the GitHub-authenticated client talks to, and so its only token-eligible one.</summary>
    public const string GitHubApiHost = "api.github.com";

    /// <summary>The User-Agent both clients send — what GitHub documents requiring, and what identifies this app upstream.</summary>
    public const string UserAgent = "Zensavex";

    /// <summary>The per-connection policy for <paramref name="clientName"/>, for the seam that must apply it to a connection its factory is not in charge of.</summary>
    public static CatalogHostPolicy PolicyFor(string clientName) => clientName switch
    {
        AnonymousClientName => AnonymousPolicy,
        GitHubClientName => GitHubPolicy,
        _ => throw new ArgumentOutOfRangeException(nameof(clientName), clientName, "Not a catalog client."),
    };

    /// <summary>
    /// The handler both clients use: the process's configured web proxy still applies (a user on a corporate
    /// network reaches Anthropic's and GitHub's APIs through it), but with no cookie container, no server
    /// credentials, no automatic redirect following and no preauthentication — every one of which would let a
    /// request leave its allowlist behind the policy's back.
    /// </summary>
    /// <remarks>
    /// The private-address guard sits in the connection, where a target refused once dials nowhere, rather than
    /// with each caller.
    /// </remarks>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        // No ambient cookies: a container would carry one request's state into the next, and a connection this
        // app never logs in on has nothing to carry.
        UseCookies = false,
        // No server credentials of the handler's own; only the proxy gets the process's default credentials.
        PreAuthenticate = false,
        Credentials = null,
        // Manual redirect handling: this handler never dereferences a `Location` it was handed.
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        // The catalogue is tiny and every host it names answers promptly or not at all; a connect that has not
        // landed in ten seconds will not land at the end of a regional timeout either.
        ConnectTimeout = ConnectTimeout,
        ConnectCallback = PrivateNetworkGuard.ConnectAsync,
        ActivityHeadersPropagator = null,
        UseProxy = true,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    /// <summary>The connect bound shared by every catalog connection.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The anonymous connection's policy, with no token host at all: the public bundled feed is read straight,
    /// and a token will not reach it by any route.
    /// </summary>
    public static CatalogHostPolicy AnonymousPolicy { get; } = new(
        AllowedHosts: new[] { AnthropicApiHost, StatsHost, RawHost, CodeloadHost }
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase),
        TokenHost: null,
        UserAgent: UserAgent);

    /// <summary>The GitHub connection's policy — <see cref="GitHubApiHost"/> alone, token- and UA-eligible there.</summary>
    public static CatalogHostPolicy GitHubPolicy { get; } = new(
        AllowedHosts: new[] { GitHubApiHost }.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
        TokenHost: GitHubApiHost,
        UserAgent: UserAgent);
}

/// <summary>
/// The per-connection request policy: the hosts a client may reach and the host alone its token may be sent to.
/// </summary>
internal sealed record CatalogHostPolicy(
    IReadOnlySet<string> AllowedHosts,
    string? TokenHost,
    string UserAgent)
{
    /// <summary>Whether a request URI must be <c>https://host/</c> exactly.</summary>
    /// <remarks>
    /// Always, in production; it is switched off only for the tests, which stand a plain-http listener in on a
    /// loopback port. User info in a URL is refused either way.
    /// </remarks>
    internal bool RequireHttps { get; init; } = true;
}

/// <summary>Thrown from the wire when a request's URI fails its clients' guard.</summary>
/// <remarks>
/// Subclassing <see cref="HttpRequestException"/> lets callers treat it like any other failed request.
/// </remarks>
internal sealed class CatalogRequestRefusedException : HttpRequestException
{
    /// <summary>
    /// Only a message is taken, so Classify recognises a refusal by this type rather than by any
    /// status code.
    /// </summary>
    public CatalogRequestRefusedException(string message) : base(message)
    {
    }
}

/// <summary>
/// The per-request allowlist, scheme, userinfo, credential scoping and User-Agent enforcement for one client's
/// policy.
/// </summary>
/// <remarks>
/// <para>
/// <i>Every</i> outgoing request is checked before it is sent. A host on no allowlist is refused outright, a
/// caller-set <c>Proxy-Authorization</c> is refused, and the bearer token rides only ever to its own host.
/// </para>
/// <para>
/// The cookie header is stripped: nothing ambient may ride an outgoing request. The User-Agent is *overwritten*
/// to the client's policy value — GitHub documents a User-Agent as required.
/// </para>
/// </remarks>
internal sealed class CatalogRequestGuard : DelegatingHandler
{
    public CatalogRequestGuard(CatalogHostPolicy policy) => Policy = policy;

    private CatalogHostPolicy Policy { get; }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The guard runs before the inner handler in both the async and sync paths, so neither can
        // bypass it.
        Apply(request);
        return base.SendAsync(request, cancellationToken);
    }

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Apply(request);
        return base.Send(request, cancellationToken);
    }

    private void Apply(HttpRequestMessage request)
    {
        // Strictly absolute and scheme-pinned: a relative URI has no host here to allow, a userinfo-bearing one
        // is refused (credentials ride in the *Authorization header*, never in a URL), and a pinned client
        // reaches only its own scheme.
        Uri? uri = request.RequestUri;
        // A null or relative URI is refused first, since every later check reads the scheme, user
        // info and host.
        if (uri is null || !uri.IsAbsoluteUri)
        {
            throw new CatalogRequestRefusedException("A catalog request needs an absolute URL.");
        }
        // https *only* (and only the default port): every real catalog URL is https, and nothing else stops a
        // token from riding a plain-http URL to an allowed host.
        if (Policy.RequireHttps && (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort))
        {
            throw new CatalogRequestRefusedException("A catalog request must be https on the default port.");
        }
        // With the https requirement off, a non-HTTP scheme like <c>urn:</c> is still refused.
        if (!Policy.RequireHttps && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            throw new CatalogRequestRefusedException("A catalog request must be http(s).");
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new CatalogRequestRefusedException("A catalog URL must not carry user info.");
        }
        // IdnHost, not Host: the allowlist holds ASCII host names, so a Unicode lookalike is compared in its
        // punycode form and refused like any other foreign host.
        if (!Policy.AllowedHosts.Contains(uri.IdnHost))
        {
            throw new CatalogRequestRefusedException("The catalog client does not talk to this host.");
        }
        // Cookie is removed rather than refused, so a request carrying one still goes out, just
        // without it.
        request.Headers.Remove("Cookie");
        // Proxy-Authorization names an intermediary's credential, not the server's: a caller-set one is refused.
        if (request.Headers.Contains("Proxy-Authorization"))
        {
            // This is checked after the host test, so a foreign host is reported as a foreign host
            // even when it also carries this header.
            throw new CatalogRequestRefusedException("A catalog request never carries Proxy-Authorization.");
        }
        // With no token host, any Authorization header is refused; otherwise the request host must
        // match the token host exactly, ignoring case.
        if (request.Headers.Contains("Authorization")
            && (Policy.TokenHost is null
                || !string.Equals(uri.IdnHost, Policy.TokenHost, StringComparison.OrdinalIgnoreCase)))
        {
            throw new CatalogRequestRefusedException("A credential may not be sent to this catalog host.");
        }
        // Clearing first means a caller-set User-Agent is replaced rather than appended to, so
        // exactly one value goes out.
        request.Headers.UserAgent.Clear();
        // TryAddWithoutValidation lets the policy value through as one literal header value
        // instead of being parsed into product tokens.
        request.Headers.TryAddWithoutValidation("User-Agent", Policy.UserAgent);
    }
}

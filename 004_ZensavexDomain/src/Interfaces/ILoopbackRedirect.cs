using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// A bound loopback listener waiting for exactly one OAuth redirect.
/// </summary>
/// <remarks>
/// The listener is created before anything can be opened in a browser, because
/// that is the only order in which the URI it vends can be the URI the
/// provider actually redirects to — which is exactly the property RFC 8252 §7.3
/// puts at the center of loopback redirection, and exactly what this project's
/// notes quote RFC 8252 §7.1 for (that section only recommends exact match).
///
/// Two hosts. The platform demands a specific name under keyed semantics
/// (Entra) and treats it as a case-sensitive opaque string whose
/// <c>127.0.0.1</c> has no weight (Atlassian) — the same cliff from two
/// directions — so the redirect URI names "localhost", the hostname of RFC 8252
/// §8.3's own keyed-semantics example, and BOTH platform loopback addresses are
/// listened on. Entra's portal sentence that its entry "will also be used for
/// browser logins using <c>http://localhost</c>" is framed for the legacy
/// multi-tenant call and is not in any current v2.0 document; localhost
/// authority semantics are unverified against Entra, and a listener only comes
/// up when something asks <c>localhost</c> — <c>https://localhost</c> cannot,
/// because Zensavex has no certificate a browser would accept.
/// </remarks>
public interface ILoopbackRedirect : IAsyncDisposable
{
    /// <summary>
    /// The exact URI to put in the authorization request and to redeem the code
    /// against: <c>http://localhost:{port}/{path}</c>, authority in lowercase.
    /// </summary>
    Uri RedirectUri { get; }

    /// <summary>
    /// Resolves with the first callback whose path matches. Callbacks that do
    /// not — favicon requests, speculative probes, retries racing the real
    /// redirect — are answered 404 and the wait continues.
    /// </summary>
    Task<LoopbackCallback> WaitAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Starts redirect listeners on the shell's behalf. The implementation owns
/// binding, port selection, and the response it writes once a callback lands.
/// </summary>
public interface ILoopbackRedirectListener
{
    /// <param name="hosts">
    /// The redirect URI's authority — "localhost" for a connection attempt. One
    /// listener is bound per entry, so both of <c>localhost</c>'s loopback
    /// addresses can answer; the port is shared and chosen by the platform only
    /// once, which is what keeps the two answering the same URI.
    /// </param>
    /// <param name="path">The callback path the redirect URI names.</param>
    ILoopbackRedirect Listen(IReadOnlyList<string> hosts, string path);
}

namespace Zensavex.Application.Services.ZensavexServer;

using System.Globalization;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

/// <summary>A server could not be bound, and why; carries text the person can act on.</summary>
/// <remarks>
/// Discovery and the OpenID Connect configuration are unsecured, so everything they say is checked
/// against the origin the person typed before anything trusts it. A text that names a different
/// host than the one it was fetched from is treated as hostile - the attack is an origin whose
/// discovery document points sign-in or token exchange at somewhere else.
/// </remarks>
/// <param name="failure">Which of the checks refused.</param>
/// <param name="message">What to say; safe to show the person as it says.</param>
public sealed class ZensavexServerBindingException(ZensavexServerBindingFailure failure, string message) : Exception(message)
{
    /// <summary>Which of the checks refused.</summary>
    public ZensavexServerBindingFailure Failure { get; } = failure;
}

/// <summary>
/// Establishes what a Zensavex server is and checks that it may be trusted before anything talks to it
/// as a server.
/// </summary>
/// <remarks>
/// Version negotiation happens here, once, at sign-in: an application too old for the server is
/// refused with words, rather than stored and left to fail later.
/// </remarks>
public static class ZensavexServerBinder
{
    /// <summary>The client identifier this Zensavex registers as on every server.</summary>
    public const string ClientId = "zensavex-desktop";

    /// <summary>The one callback path this Zensavex uses, relative to a loopback host.</summary>
    public const string RedirectPath = "/oauth/callback";

    /// <summary>
    /// Only loopback literals; every advertised redirect host has to be one of these, so a server
    /// cannot send the callback to a named or remote host.
    /// </summary>
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "[::1]"];

    /// <summary>
    /// Reads a server's discovery document and OpenID Connect configuration and returns the
    /// bindings Zensavex trusts, or the reason it does not trust them.
    /// </summary>
    /// <param name="client">The client to read through.</param>
    /// <param name="origin">The origin the person typed.</param>
    /// <param name="appVersion">This application's version, for the server's minimum.</param>
    /// <param name="cancellationToken">Cancels the reads.</param>
    /// <returns>The binding to sign in against and store.</returns>
    public static async Task<BoundZensavexServer> ConnectAsync(IZensavexServerClient client, ZensavexServerOrigin origin, string appVersion, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(origin);

        // Discovery comes first and is checked before the OpenID Connect configuration is read, so
        // a non-Zensavex origin is refused without a second request.
        ZensavexServerDiscovery discovery;
        try
        {
            discovery = await client.GetDiscoveryAsync(origin, cancellationToken);
        }
        catch (ZensavexServerResponseException)
        {
            // A well-formed HTTP exchange that is not a usable discovery answer is taken to mean
            // "not a Zensavex server", not "unreachable".
            throw Refusal(origin, ZensavexServerBindingFailure.NotZensavexServer, origin.Authority + " is not a Zensavex server.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException)
        {
            throw Unreachable(origin);
        }

        CheckDiscovery(origin, discovery, appVersion);

        ZensavexServerOpenIdConfiguration configuration;
        try
        {
            configuration = await client.GetOpenIdConfigurationAsync(origin, cancellationToken);
        }
        catch (ZensavexServerResponseException)
        {
            throw Refusal(origin, ZensavexServerBindingFailure.NotZensavexServer, origin.Authority + " does not offer the sign-in of a Zensavex server.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException)
        {
            throw Unreachable(origin);
        }

        // Bind runs CheckDiscovery again, so the discovery rules hold even when Bind is called on
        // its own.
        return Bind(origin, discovery, configuration, appVersion);
    }

    /// <summary>
    /// Refuses a server unless its discovery document is one this Zensavex can use, against the origin
    /// it was fetched from.
    /// </summary>
    /// <param name="origin">The origin fetched.</param>
    /// <param name="discovery">What it said.</param>
    /// <param name="appVersion">This application's version.</param>
    public static void CheckDiscovery(ZensavexServerOrigin origin, ZensavexServerDiscovery discovery, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(discovery);

        if (string.Equals(discovery.Product, "zensavex-server", StringComparison.Ordinal) is false)
        {
            throw Refusal(origin, ZensavexServerBindingFailure.NotZensavexServer, origin.Authority + " is not a Zensavex server.");
        }

        // Missing "v1" means the server is too old for this client, which differs from the
        // application being too old for the server.
        if (discovery.ApiVersions.Contains("v1", StringComparer.Ordinal) is false)
        {
            throw Refusal(origin, ZensavexServerBindingFailure.ServerTooOld, "This Zensavex server does not offer the API this Zensavex speaks. Ask its administrator to update it.");
        }

        ZensavexServerDesktopClient? desktop = discovery.Desktop;
        if (desktop is null)
        {
            throw Refusal(origin, ZensavexServerBindingFailure.ServerTooOld, "This Zensavex server does not support signing in from Zensavex desktop yet. Ask its administrator to update it.");
        }

        // Every advertised host has to be a loopback literal, and the list cannot be empty. One
        // unknown host refuses the whole server rather than being filtered out.
        if (string.Equals(desktop.ClientId, ClientId, StringComparison.Ordinal) is false
            || string.Equals(desktop.RedirectPath, RedirectPath, StringComparison.Ordinal) is false
            || desktop.RedirectHosts.Count == 0
            || desktop.RedirectHosts.Any(host => LoopbackHosts.Contains(host, StringComparer.Ordinal) is false))
        {
            throw Refusal(origin, ZensavexServerBindingFailure.Unsupported, "This Zensavex server's desktop sign-in is not one this Zensavex can use.");
        }

        // With no minimum advertised, every application version passes.
        if (discovery.MinDesktopVersion is { } minimum)
        {
            if (ParseVersion(minimum) is not { } required)
            {
                // An unparseable minimum is the server's fault. An unparseable appVersion below is
                // counted as too old, so a version like "1.2.3-beta" is refused.
                throw Refusal(origin, ZensavexServerBindingFailure.NotZensavexServer, "This Zensavex server's discovery document is malformed.");
            }

            if (ParseVersion(appVersion) is not { } running || Compare(running, required) < 0)
            {
                // Built directly rather than through Refusal so that Cloud also gets the
                // actionable update wording instead of the generic "try again later".
                throw new ZensavexServerBindingException(
                    ZensavexServerBindingFailure.AppTooOld,
                    (ZensavexCloud.Is(origin) ? "Zensavex Cloud" : "This Zensavex server") + " needs Zensavex " + minimum + " or later. Update Zensavex, then sign in.");
            }
        }

        // The issuer has to equal the typed origin's issuer exactly, by ordinal comparison, so a
        // trailing slash or a change of case fails.
        if (string.Equals(discovery.Issuer, origin.Issuer, StringComparison.Ordinal) is false)
        {
            throw Mismatch(origin);
        }

        // The API base has to sit on the typed origin, and it cannot carry a query or fragment
        // that would survive the "/v1/" append below.
        if (ZensavexServerOrigin.Of(discovery.ApiBaseUrl) != origin || HasQueryOrFragment(discovery.ApiBaseUrl))
        {
            throw Mismatch(origin);
        }
    }

    /// <summary>
    /// Binds a server from its two advertised documents, or refuses.
    /// </summary>
    /// <param name="origin">The origin typed.</param>
    /// <param name="discovery">The discovery document.</param>
    /// <param name="configuration">The OpenID Connect configuration.</param>
    /// <param name="appVersion">This application's version.</param>
    /// <returns>The binding.</returns>
    public static BoundZensavexServer Bind(ZensavexServerOrigin origin, ZensavexServerDiscovery discovery, ZensavexServerOpenIdConfiguration configuration, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        CheckDiscovery(origin, discovery, appVersion);

        // This ties the OpenID Connect document to the discovery issuer, which was already checked
        // against the origin.
        if (string.Equals(configuration.Issuer, discovery.Issuer, StringComparison.Ordinal) is false)
        {
            throw Mismatch(origin);
        }

        Uri authorizationEndpoint = Endpoint(origin, configuration.AuthorizationEndpoint);
        Uri tokenEndpoint = Endpoint(origin, configuration.TokenEndpoint);
        // The revocation endpoint is optional; when present it goes through Endpoint like the others.
        Uri? revocationEndpoint = string.IsNullOrEmpty(configuration.RevocationEndpoint) ? null : Endpoint(origin, configuration.RevocationEndpoint);

        // This runs after the endpoint checks, so an off-origin endpoint is reported as a mismatch
        // even when PKCE support is also missing.
        if (configuration.CodeChallengeMethods.Contains("S256", StringComparer.Ordinal) is false || configuration.IssParameterSupported is false)
        {
            throw Refusal(origin, ZensavexServerBindingFailure.Unsupported, "This Zensavex server's sign-in does not offer what Zensavex requires (PKCE S256 and the issuer in its answer).");
        }

        // CheckDiscovery has already refused a null Desktop, so the null-forgiving operator is
        // backed by that check.
        ZensavexServerDesktopClient desktop = discovery.Desktop!;
        Uri apiRoot = new(discovery.ApiBaseUrl.TrimEnd('/') + "/v1/", UriKind.Absolute);

        return new BoundZensavexServer(
            Origin: origin,
            Issuer: discovery.Issuer,
            ApiRoot: apiRoot,
            AuthorizationEndpoint: authorizationEndpoint,
            TokenEndpoint: tokenEndpoint,
            RevocationEndpoint: revocationEndpoint,
            ClientId: desktop.ClientId,
            RedirectHosts: [.. desktop.RedirectHosts],
            RedirectPath: desktop.RedirectPath,
            DisplayName: discovery.DisplayName,
            InstanceId: discovery.InstanceId,
            Features: [.. discovery.Features]);
    }

    /// <summary>
    /// Parses the leading MAJOR.MINOR.PATCH of a version string.
    /// </summary>
    /// <param name="version">The version.</param>
    /// <returns>The triple, or null when it is not one.</returns>
    internal static (int Major, int Minor, int Patch)? ParseVersion(string version)
    {
        string[] parts = (version ?? string.Empty).Split('.');
        if (parts.Length is not 3
            || int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major) is false
            || int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor) is false
            || int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patch) is false)
        {
            return null;
        }

        return (major, minor, patch);
    }

    /// <summary>Orders two versions; negative when the first is older.</summary>
    /// <param name="a">One version.</param>
    /// <param name="b">The other.</param>
    /// <returns>The comparison.</returns>
    private static int Compare((int Major, int Minor, int Patch) a, (int Major, int Minor, int Patch) b)
    {
        // Fields are compared in order, so 1.10.0 is newer than 1.9.9.
        if (a.Major != b.Major)
        {
            return a.Major.CompareTo(b.Major);
        }

        return a.Minor != b.Minor ? a.Minor.CompareTo(b.Minor) : a.Patch.CompareTo(b.Patch);
    }

    /// <summary>Checks an advertised endpoint is on the origin and returns it.</summary>
    /// <param name="origin">The origin.</param>
    /// <param name="url">The endpoint text.</param>
    /// <returns>The endpoint.</returns>
    private static Uri Endpoint(ZensavexServerOrigin origin, string? url)
    {
        // The URL text is checked for "?" and "#" as well as for a matching origin.
        if (string.IsNullOrEmpty(url) || ZensavexServerOrigin.Of(url) != origin || HasQueryOrFragment(url))
        {
            throw Mismatch(origin);
        }

        return new Uri(url, UriKind.Absolute);
    }

    /// <summary>Whether a value carries a query or fragment that could switch audiences.</summary>
    /// <param name="url">The value.</param>
    /// <returns>True when it does.</returns>
    private static bool HasQueryOrFragment(string url) => url.Contains('?', StringComparison.Ordinal) || url.Contains('#', StringComparison.Ordinal);

    /// <summary>The mismatch refusal, same words wherever it arises.</summary>
    /// <param name="origin">The origin.</param>
    /// <returns>The exception.</returns>
    private static ZensavexServerBindingException Mismatch(ZensavexServerOrigin origin) => Refusal(origin, ZensavexServerBindingFailure.OriginMismatch, origin.Authority + " names sign-in or API addresses on another server, so Zensavex does not trust it.");

    /// <summary>A refusal; Cloud's own wording is shared.</summary>
    /// <param name="origin">The origin.</param>
    /// <param name="failure">Why.</param>
    /// <param name="selfHosted">The wording for a server that is not Cloud.</param>
    /// <returns>The exception.</returns>
    private static ZensavexServerBindingException Refusal(ZensavexServerOrigin origin, ZensavexServerBindingFailure failure, string selfHosted) =>
        new(failure, ZensavexCloud.Is(origin) ? "Zensavex Cloud isn't answering as expected right now. Try again later." : selfHosted);

    /// <summary>Cannot be reached; Cloud's own wording is shared.</summary>
    /// <param name="origin">The origin.</param>
    /// <returns>The exception.</returns>
    private static ZensavexServerBindingException Unreachable(ZensavexServerOrigin origin) =>
        new(ZensavexServerBindingFailure.Unreachable, ZensavexCloud.Is(origin) ? "Zensavex couldn't reach Zensavex Cloud. Check your connection, then try again." : "Zensavex could not reach " + origin.Authority + ". Check the address and your connection.");
}

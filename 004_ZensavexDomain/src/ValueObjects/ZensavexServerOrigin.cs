using System.Diagnostics.CodeAnalysis;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// The place a Zensavex server lives, and therefore who is allowed to vouch for it.
/// </summary>
/// <remarks>
/// <para>
/// A server's name is cosmetic and a connection may carry several. What separates one Zensavex server
/// from another is the place it answers: scheme, host and port.
/// </para>
/// <para>
/// The representation keeps only those. Nothing is remembered of what was written, how the host
/// was cased, or trailing text that was dropped, so equality and hashing are the value's own
/// rather than the text's.
/// </para>
/// </remarks>
public sealed record ZensavexServerOrigin
{
    /// <summary>
    /// Only TryOriginOf builds an origin, so every instance has a lowercase scheme and host and a
    /// port in 1 to 65535.
    /// </summary>
    private ZensavexServerOrigin(string scheme, string host, int port)
    {
        Scheme = scheme;
        Host = host;
        Port = port;
    }

    /// <summary>Either <c>http</c> or <c>https</c>.</summary>
    public string Scheme { get; }

    /// <summary>The host. An IPv6 address keeps the brackets it is written with.</summary>
    public string Host { get; }

    /// <summary>The port as it is actually reached, the scheme's default where none was written.</summary>
    public int Port { get; }

    /// <summary>Whether the port is the one reached without writing one.</summary>
    public bool IsDefaultPort => Port == DefaultPortOf(Scheme);

    /// <summary>How the origin is written, the port only when it is not the scheme's default.</summary>
    public string Authority => IsDefaultPort ? Host : $"{Host}:{Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>The Clerk issuer: the origin followed by the slash that Frontend API paths begin with.</summary>
    public string Issuer => ToString() + "/";

    /// <summary>Whether the host is the one a machine reaches itself by.</summary>
    public bool IsLoopback => IsLoopbackHost(Host);

    /// <summary>The origin in a canonical form: scheme, host and the non-default port only.</summary>
    public override string ToString() => $"{Scheme}://{Authority}";

    /// <summary>The absolute URL of a path on the server's own origin.</summary>
    public Uri Url(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A leading "//" would be read as a new authority and point the URL at another host.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ArgumentException("A path on the origin starts with a single '/'.", nameof(path));
        }

        return new Uri(ToString() + path, UriKind.Absolute);
    }

    /// <summary>
    /// Reads what a user wrote as a server's address, or says what is wrong with it.
    /// </summary>
    /// <param name="input">What the user wrote, with or without a scheme.</param>
    /// <param name="allowLoopbackHttp">
    /// Whether plain HTTP to the machine itself is accepted. Any other address over plain HTTP is
    /// always refused.
    /// </param>
    /// <remarks>
    /// Whitespace around the address is removed. A query, a fragment, a user name or password, and
    /// a scheme written without its slashes are refused rather than quietly corrected.
    /// Writing <c>https:example.com</c> is a mistake to report, not one to repair.
    /// </remarks>
    public static bool TryParse(
        string? input,
        bool allowLoopbackHttp,
        [NotNullWhen(true)] out ZensavexServerOrigin? origin,
        [NotNullWhen(false)] out string? error)
    {
        origin = null;
        // Null is read as empty so it gets the same message as blank input.
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            error = "Enter the address of your Zensavex server.";
            return false;
        }

        // Checked before the scheme is added, since Uri would otherwise split these off silently.
        if (text.Contains('?', StringComparison.Ordinal) || text.Contains('#', StringComparison.Ordinal))
        {
            error = "Enter only the server's address, without a query or a fragment.";
            return false;
        }

        if (!text.Contains("://", StringComparison.Ordinal))
        {
            // A scheme written as one slash or a colon alone is not "no scheme": it is a scheme the
            // rest of the string was meant to be read under, and prefixing https over it would hand
            // the browser a different server from the one the user asked for.
            if (text.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("https/", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("http/", StringComparison.OrdinalIgnoreCase))
            {
                error = "That address is not valid. Write it as https://zensavex.example.com.";
                return false;
            }

            text = "https://" + text;
        }

        // `Uri` is lenient about the authority: it reads backslashes as separators, decodes
        // percent-encoded hosts and drops user information. The authority is read off the text
        // itself and refused outright when it carries any of these.
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        // Only what comes before the first slash is the authority; "a.example/b@c" is not refused
        // for its "@".
        var authority = text[(schemeEnd + 3)..];
        var authorityEnd = authority.IndexOf('/');
        var hostPart = authorityEnd < 0 ? authority : authority[..authorityEnd];
        if (hostPart.Contains('@', StringComparison.Ordinal))
        {
            error = "Enter the server's address without a user name or password.";
            return false;
        }

        if (hostPart.Contains('%', StringComparison.Ordinal) || hostPart.Contains('\\', StringComparison.Ordinal))
        {
            error = "That address is not valid. Write it as https://zensavex.example.com.";
            return false;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !TryOriginOf(uri, out var parsed))
        {
            error = "That address is not valid. Write it as https://zensavex.example.com.";
            return false;
        }

        if (parsed.Scheme == Uri.UriSchemeHttp
            && (!allowLoopbackHttp || !parsed.IsLoopback))
        {
            error = "Zensavex connects to a server over https only.";
            return false;
        }

        origin = parsed;
        error = null;
        return true;
    }

    /// <summary>
    /// The origin of an absolute URL, or <c>null</c> when the URL is not an http or https address
    /// a server is reached at: one with a user name, a percent-encoded host, or an unusable host
    /// or port.
    /// </summary>
    public static ZensavexServerOrigin? Of(string? absoluteUrl)
    {
        if (string.IsNullOrEmpty(absoluteUrl) || !Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // The authority is read off the text itself: a user name or a percent-encoded host is
        // never part of the server's identity, and `Uri` would hide either.
        var schemeEnd = absoluteUrl.IndexOf("://", StringComparison.Ordinal);
        // Uri also accepts forms like "mailto:" with no "://"; those carry no authority to check
        // here and are refused.
        if (schemeEnd < 0)
        {
            return null;
        }

        var rest = absoluteUrl[(schemeEnd + 3)..];
        // The query and fragment are cut off too here, unlike TryParse, which refuses them
        // outright.
        var pathStart = rest.IndexOfAny(['/', '?', '#']);
        var authority = pathStart < 0 ? rest : rest[..pathStart];
        if (authority.Contains('@', StringComparison.Ordinal) || authority.Contains('%', StringComparison.Ordinal))
        {
            return null;
        }

        return TryOriginOf(uri, out var origin) ? origin : null;
    }

    /// <summary>Whether a host is one a machine reaches itself by.</summary>
    public static bool IsLoopbackHost(string host)
        => host is "localhost" or "127.0.0.1" or "[::1]";

    private static bool TryOriginOf(Uri uri, [NotNullWhen(true)] out ZensavexServerOrigin? origin)
    {
        origin = null;
        // Only the two schemes are accepted.
        var scheme = uri.Scheme.ToLowerInvariant();
        // Uri already lowercases the scheme; the lowering here keeps the comparison independent of
        // that.
        if (scheme != Uri.UriSchemeHttps && scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        // Repeats the text check for input that reaches here by another way.
        if (uri.UserInfo.Length > 0)
        {
            return false;
        }

        string host;
        switch (uri.HostNameType)
        {
            case UriHostNameType.IPv6:
                // Uri.Host keeps the brackets of an IPv6 literal.
                host = uri.Host.ToLowerInvariant();
                break;
            case UriHostNameType.Dns:
            case UriHostNameType.IPv4:
                // IdnHost carries the ASCII-compatible encoding of a Unicode name.
                try
                {
                    // IdnHost throws for a Unicode name that cannot be encoded; that address is
                    // refused rather than let through.
                    host = uri.IdnHost.ToLowerInvariant();
                }
                catch (UriFormatException)
                {
                    return false;
                }

                break;
            default:
                // Basic and unknown host types, such as a bare name Uri cannot classify, have no
                // host to keep.
                return false;
        }

        // A trailing dot would make "example.com." a second origin for the same server.
        if (host.Length == 0 || host.StartsWith('.') || host.EndsWith('.'))
        {
            return false;
        }

        var port = uri.Port;
        // Uri gives -1 when a scheme has no known port; both schemes here have one, so this bounds
        // anything else.
        if (port is <= 0 or > 65535)
        {
            return false;
        }

        origin = new ZensavexServerOrigin(scheme, host, port);
        return true;
    }

    /// <summary>
    /// Any scheme other than http takes 443, which is right only because the scheme is always http
    /// or https.
    /// </summary>
    private static int DefaultPortOf(string scheme) => scheme == Uri.UriSchemeHttp ? 80 : 443;
}

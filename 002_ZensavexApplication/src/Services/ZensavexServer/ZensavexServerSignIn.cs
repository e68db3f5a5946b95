using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.ZensavexServer;

///
/// Why a sign-in failed, in terms a person can act on.
///
public enum ZensavexServerSignInFailure
{
    None,

    TimedOut,

    /// The person refused at the server.
    Cancelled,

    /// The callback was not this caller's — state mismatch, mix-up, replay.
    InvalidCallback,

    /// The server answered with an error of its own naming.
    Refused,

    MalformedResponse,

    UpstreamUnavailable,

    /// The id_token failed the OIDC §3.1.3.7 checks.
    TokenRejected,
}

/// A sign-in that ended without owning an account.
public sealed class ZensavexServerSignInException : Exception
{
    public ZensavexServerSignInException(ZensavexServerSignInFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public ZensavexServerSignInFailure Failure { get; }
}

///
/// One sign-in through a server's OpenID provider — the authorization
/// endpoint, the browser, the redirect back: what comes back to the
/// loopback is matched against these parameters before its code is
/// believed.
///
public sealed class ZensavexServerAuthorizationRequest
{
    public const string Scope = "openid offline_access zensavex.api";

    private ZensavexServerAuthorizationRequest(BoundZensavexServer server, Uri redirectUri)
    {
        Server = server;
        RedirectUri = redirectUri;
        State = NewSecret();
        Nonce = NewSecret();
        CodeVerifier = NewSecret();
        CodeChallenge = ChallengeOf(CodeVerifier);
    }

    /// The binding the request is tied to.
    public BoundZensavexServer Server { get; }

    /// The loopback address the server is asked to return to.
    public Uri RedirectUri { get; }

    /// The unguessable state that must come back unchanged.
    public string State { get; }

    /// The nonce the id_token must carry back.
    public string Nonce { get; }

    /// The PKCE verifier — never sent here, only at the token endpoint.
    public string CodeVerifier { get; }

    /// The PKCE S256 challenge sent.
    public string CodeChallenge { get; }

    ///
    /// The authorization endpoint with every parameter Zensavex depends
    /// on.
    ///
    public Uri AuthorizationUrl
    {
        get
        {
            string query = string.Join('&', new[]
            {
                ("client_id", Server.ClientId),
                ("response_type", "code"),
                ("redirect_uri", RedirectUri.OriginalString),
                ("scope", Scope),
                ("state", State),
                ("nonce", Nonce),
                ("code_challenge", CodeChallenge),
                ("code_challenge_method", "S256"),
            }.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2)));

            return new Uri(Server.AuthorizationEndpoint.AbsoluteUri + "?" + query,
                UriKind.Absolute);
        }
    }

    public static ZensavexServerAuthorizationRequest Create(
        BoundZensavexServer server,
        Uri redirectUri)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(redirectUri);
        return new ZensavexServerAuthorizationRequest(server, redirectUri);
    }

    ///
    /// The one code a callback may yield, or the reason it yields none.
    /// A wrong path, issuer or state is reported as an invalid callback,
    /// never as this one's failure. The issuer must come back and match.
    ///
    public string CodeFrom(LoopbackCallback callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        if (!string.Equals(callback.Path, RedirectUri.AbsolutePath, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        Dictionary<string, string> parameters = new(StringComparer.Ordinal);
        foreach ((string name, string value) in callback.Parameters)
        {
            // A repeated parameter name is refused, so no choice is made between two state or code
            // values.
            if (!parameters.TryAdd(name, value))
            {
                throw Invalid();
            }
        }

        // The iss check comes before state and error, which guards against mix-up: an answer from
        // another provider is rejected first.
        if (!parameters.TryGetValue("iss", out string? issuer)
            || !string.Equals(issuer, Server.Issuer, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // Comparing state in fixed time keeps the timing from showing how many leading characters
        // matched.
        if (!parameters.TryGetValue("state", out string? state) || !FixedTimeEquals(state, State))
        {
            throw Invalid();
        }

        // An error is believed only after iss and state have matched, so a forged error cannot
        // pose as a cancellation.
        if (parameters.TryGetValue("error", out string? error))
        {
            if (string.Equals(error, "access_denied", StringComparison.Ordinal))
            {
                throw new ZensavexServerSignInException(
                    ZensavexServerSignInFailure.Cancelled,
                    "Sign-in was cancelled.");
            }

            // A server's error string is echoed only when it looks like
            // an error code; anything else is reported as unknown.
            if (error.Length > 64 || !error.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                error = "unknown";
            }

            throw new ZensavexServerSignInException(
                ZensavexServerSignInFailure.Refused,
                "The server refused the sign-in: " + error + ".");
        }

        // A present but empty code, or one over 2048 characters, is refused as a malformed
        // callback.
        if (!parameters.TryGetValue("code", out string? code)
            || code.Length is 0 or > 2048)
        {
            throw Invalid();
        }

        return code;
    }

    /// The S256 challenge for a verifier — unpadded base64url of its SHA-256.
    public static string ChallengeOf(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string NewSecret() =>
        Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a),
            Encoding.UTF8.GetBytes(b));

    private static ZensavexServerSignInException Invalid() =>
        new(ZensavexServerSignInFailure.InvalidCallback,
            "The browser's answer did not belong to this sign-in. "
            + "Sign in again.");
}

///
/// The OIDC Core §3.1.3.7 checks on a token response's id_token that
/// Zensavex makes without its signature: issuer, audience, authorized
/// party, expiry, issue time, subject and nonce. aud must carry this
/// client's own client_id.
///
public static class ZensavexServerIdToken
{
    /// sub, or the rejection that names the token's failure. Never
    /// echoes the claims it refused — a token is not a log line.
    public static string Validate(
        string idToken,
        string issuer,
        string clientId,
        string nonce,
        DateTimeOffset now)
    {
        string[] parts = (idToken ?? string.Empty).Split('.');
        // Only the payload segment is decoded. The signature segment is never checked here.
        if (parts.Length != 3 || !Base64Url.IsValid(parts[1].AsSpan()))
        {
            throw Rejected();
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1].AsSpan()));
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw Rejected(); // @suppress-exception: the payload's own grief stops here
        }

        using (document)
        {
            JsonElement claims = document.RootElement;
            if (claims.ValueKind != JsonValueKind.Object)
            {
                throw Rejected();
            }

            if (Text(claims, "iss") != issuer)
            {
                throw Rejected();
            }

            List<string> audiences = [];
            if (claims.TryGetProperty("aud", out JsonElement aud))
            {
                if (aud.ValueKind == JsonValueKind.String)
                {
                    audiences.Add(aud.GetString()!);
                }
                else if (aud.ValueKind == JsonValueKind.Array)
                {
                    audiences.AddRange(
                        aud.EnumerateArray()
                            .Where(element => element.ValueKind == JsonValueKind.String)
                            .Select(element => element.GetString()!));
                }
            }

            if (!audiences.Contains(clientId, StringComparer.Ordinal))
            {
                throw Rejected();
            }

            string? azp = Text(claims, "azp");
            // azp, when present, must equal clientId. When there are several audiences it must
            // also be present.
            if (audiences.Count > 1 && azp != clientId
                || azp is not null && azp != clientId)
            {
                throw Rejected();
            }

            // Sixty seconds of skew are allowed on exp. iat must not follow exp and must be within
            // ten minutes of now in either direction; for example, iat 700 s ago is rejected.
            if (Seconds(claims, "exp") is not { } expires || expires + Skew <= now
                || Seconds(claims, "iat") is not { } issued
                || issued > expires
                || (now - issued).Duration() > IssuedWithin)
            {
                throw Rejected();
            }

            if (Text(claims, "sub") is not { Length: > 0 } subject)
            {
                throw Rejected();
            }

            // The nonce is compared in fixed time; a missing or non-string nonce fails.
            if (Text(claims, "nonce") is not string echoed
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(echoed),
                    Encoding.UTF8.GetBytes(nonce)))
            {
                throw Rejected();
            }

            return subject;
        }
    }

    private static string? Text(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static DateTimeOffset? Seconds(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out long seconds)
        && seconds is > 0 and < 253402300799
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    private static ZensavexServerSignInException Rejected() =>
        new(ZensavexServerSignInFailure.TokenRejected,
            "The server's answer to the sign-in did not pass Zensavex's checks. "
            + "Check this computer's clock, then sign in again.");

    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan IssuedWithin = TimeSpan.FromSeconds(600);
}

using System.Text.RegularExpressions;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A store record's canonical key shape (dial/ZENSAVEX_HOST/SPEC.md §15) — Domain owns the shape,
/// never the delivery of these bytes (that is the host's secret store). The four segments are
/// validated at construction and the store key is derived, never hand-spelled: birchd reads
/// only its own shape (<c>zensavex/server/<i></c>), keys colliding under another issuer — local
/// (<c>localhost:<port></c>) or the hosted node.
/// </summary>
public sealed partial record ZensavexServerSecretKey
{
    /// <summary>The dial secret's purpose segment: a warm-restart refresh token.</summary>
    public const string RefreshTokenPurpose = "refresh-token";

    /// <summary>The dial secret's purpose segment: a device key (<c>family=zensavex-device-key</c>).</summary>
    public const string DeviceKeyPurpose = "device-key";

    /// <summary>Issuer origin: scheme://host[:port], RFC 8252 §7.3.</summary>
    public string Issuer { get; }

    /// <summary>Birchd's account id, 1–64 of [A-Za-z0-9_-].</summary>
    public string AccountId { get; }

    /// <summary>birchd's session id, 1–64 of [A-Za-z0-9_-].</summary>
    public string SessionId { get; }

    /// <summary>The store record's role on the session, 1–64 of [a-z0-9.-], a letter or digit first.</summary>
    public string Purpose { get; }

    public ZensavexServerSecretKey(string issuer, string accountId, string sessionId, string purpose)
    {
        // The issuer is only checked for non-blank text, not parsed as an origin; any differing
        // spelling hashes to a different IssuerId.
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
        // A null segment is matched as an empty string, so null and empty both fail the pattern
        // and throw ArgumentException rather than ArgumentNullException.
        if (!SlotSegment().IsMatch(accountId ?? string.Empty))
            throw new ArgumentException("An account id is 1–64 of A–Z a–z 0–9 - _.", nameof(accountId));
        if (!SlotSegment().IsMatch(sessionId ?? string.Empty))
            throw new ArgumentException("A session id is 1–64 of A–Z a–z 0–9 - _.", nameof(sessionId));
        // Purpose is lowercase only, unlike the id segments, and may not start with a dot or
        // hyphen.
        if (!PurposeShape().IsMatch(purpose ?? string.Empty))
            throw new ArgumentException("A purpose is 1–64 of a–z 0–9 . - and starts with a letter or digit.", nameof(purpose));
        (Issuer, AccountId, SessionId, Purpose) = (issuer, accountId, sessionId, purpose);
    }

    /// <summary>The 32-lowercase-hex issuer component: SHA-256 of the issuer's UTF-8 bytes, first 16 bytes.</summary>
    public string IssuerId => IssuerIdOf(Issuer);

    /// <summary>birchd's slot path: <c>zensavex/server/<IssuerId>/<accountId>/<sessionId>/<purpose></c>.</summary>
    public string StoreKey => $"zensavex/server/{IssuerId}/{AccountId}/{SessionId}/{Purpose}";

    /// <summary>The issuer segment for an issuer origin — the subtree a caller may enumerate without leaving it.</summary>
    public static string IssuerIdOf(string issuer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
        // Keeping 16 of the 32 hash bytes gives 32 hex characters; the issuer is hashed so its
        // colon and slashes never enter the slash-separated store key.
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(issuer)).AsSpan(0, 16));
    }

    /// <summary>
    /// The anchors and the 1–64 bound keep slashes out, so each segment stays one path level.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex SlotSegment();

    /// <summary>
    /// One leading character plus up to 63 more gives the same 64-character cap.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{0,63}$")]
    private static partial Regex PurposeShape();
}

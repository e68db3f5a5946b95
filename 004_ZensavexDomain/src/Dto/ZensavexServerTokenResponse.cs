namespace Zensavex.Domain.Dto;

/// <summary>
/// An OAuth token-endpoint response. Tokens ride this transient object only
/// (spec 62) — never Domain state, logs, or diagnostics. <see cref="ExpiresIn"/>
/// is the RFC 6749 <c>expires_in</c> (seconds), widened to a relative span the
/// client anchors to its own clock.
/// </summary>
public sealed record ZensavexServerTokenResponse(
    string? AccessToken,
    string? RefreshToken,
    string? IdToken,
    TimeSpan? ExpiresIn)
{
    public override string ToString() =>
        $"ZensavexServerTokenResponse {{ refresh: {(RefreshToken != null ? "<redacted>" : "none")}, " +
        $"id_token: {(IdToken != null ? "<redacted>" : "none")}, expires: {ExpiresIn} }}";
}

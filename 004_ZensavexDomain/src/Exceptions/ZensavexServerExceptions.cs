namespace Zensavex.Domain.Exceptions;

/// <summary>
/// A Zensavex server answered, but not with what was asked for: a missing document, a failure
/// status, malformed JSON or a changed schema. Never a transport fault, which stays an
/// <see cref="System.Net.Http.HttpRequestException"/> or a <see cref="TimeoutException"/>.
/// </summary>
public sealed class ZensavexServerResponseException(string message, int? status = null, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>The answer's HTTP status, when one arrived.</summary>
    public int? Status { get; } = status;
}

/// <summary>
/// The token endpoint refused a grant with an OAuth error (RFC 6749 § 5.2).
/// </summary>
public sealed class ZensavexServerOAuthException(string error, string? description, int status)
    : Exception(description is null ? $"The server refused the grant: {error}." : $"The server refused the grant: {error} ({description}).")
{
    public string Error { get; } = error;

    public string? Description { get; } = description;

    public int Status { get; } = status;

    /// <summary>The refresh token or code is no longer valid: the sign-in has ended.</summary>
    public bool IsInvalidGrant => string.Equals(Error, "invalid_grant", StringComparison.Ordinal);
}

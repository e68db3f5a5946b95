namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Raised when a credential operation against the system keychain fails for reasons other than
/// the credential being absent (which is a normal 404 path, not an error).
/// </summary>
/// <remarks>
/// Operation and key are exposed as properties so the layer above can log them without
/// having to parse the message. The message itself is for human display.
/// </remarks>
public sealed class CredentialStoreException : InvalidOperationException
{
    /// <summary>
    /// Which operation was attempted: get / store / delete.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// The keychain account name (e.g. <c>hubuuid:api.github.com</c>), or the key
    /// prefix if listing keys.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// The stable classification the UI renders with — it never parses
    /// <c>Message</c> to decide a response.
    /// </summary>
    public CredentialStoreFailure Failure { get; }

    /// <summary>
    /// The raw Security-framework status when there is one; null for categories the framework
    /// did not fail (missing entitlement, corrupt stored bytes).
    /// </summary>
    public int? PlatformStatus { get; }

    /// <summary>
    /// A failed <paramref name="operation"/> on <paramref name="key"/>; <paramref name="Detail"/>, when
    /// given, is the human-readable reason shown after the classification.
    /// </summary>
    public CredentialStoreException(string operation, string key, CredentialStoreFailure failure, int? platformStatus = null, string? Detail = null)
        : base($"Credential store {operation} failed for '{key}' ({failure})" + (string.IsNullOrEmpty(Detail) ? "." : ": " + Detail))
    {
        Operation = operation;
        Key = key;
        Failure = failure;
        PlatformStatus = platformStatus;
    }
}

namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Raised when a provider refuses a write the user asked for. Carries a display message.
/// </summary>
public class ProviderWriteException : InvalidOperationException
{
    /// <summary>
    /// The message is shown to the user, so it should read as a display message rather than as
    /// internal detail.
    /// </summary>
    public ProviderWriteException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Raised when data cannot be read from an external provider.
/// </summary>
public class ProviderReadException : Exception
{
    /// <summary>
    /// statusCode stays null when the failure happened before any HTTP response, such as a network
    /// error.
    /// </summary>
    public ProviderReadException(
        string message,
        int? statusCode = null,
        Exception? inner = null)
        : base(message, inner)
    {
        // A null status makes IsNotFound false, so only an actual 404 response counts as not
        // found.
        StatusCode = statusCode;
    }

    /// <summary>
    /// HTTP status code from the provider, when one was returned.
    /// </summary>
    public int? StatusCode { get; }

    /// <summary>
    /// Provider resource being read, such as "pull-requests".
    /// </summary>
    public string? Resource { get; init; }

    /// <summary>
    /// Whether the provider answered with status 404.
    /// </summary>
    public bool IsNotFound => StatusCode == 404;
}

/// <summary>
/// Raised when a provider refuses a request because the account has hit its rate limit. Carries how long to wait before sending again.
/// </summary>
public class ProviderRateLimitedException : InvalidOperationException
{
    /// <summary>
    /// Time to wait before sending to this account again, when the provider said so.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public ProviderRateLimitedException(string message, TimeSpan? retryAfter = null, Exception? inner = null)
        : base(message, inner)
    {
        // A null RetryAfter means the provider gave no wait time, and the caller must choose its
        // own delay.
        RetryAfter = retryAfter;
    }
}

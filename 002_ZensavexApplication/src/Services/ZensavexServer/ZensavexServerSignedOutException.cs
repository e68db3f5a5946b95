namespace Zensavex.Application.Services.ZensavexServer;

/// The server account is no longer signed in.
public class ZensavexServerSignedOutException : InvalidOperationException
{
    /// <summary>
    /// A plain signed-out state; the account-changed subclass can be caught through this type too.
    /// </summary>
    public ZensavexServerSignedOutException(string message) : base(message)
    {
    }
}

/// The server account is signed out because it changed.
public sealed class ZensavexServerAccountChangedException : ZensavexServerSignedOutException
{
    public ZensavexServerAccountChangedException(string message) : base(message)
    {
    }
}

/// The account could not be reached, with the reason why.
public sealed class ZensavexAccountUnavailableException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers for I/O failures also catch an unreachable account.
    /// </summary>
    public ZensavexAccountUnavailableException(ZensavexAccountAvailability availability, string message)
        : base(message)
    {
        Availability = availability;
    }

    public ZensavexAccountAvailability Availability { get; }
}

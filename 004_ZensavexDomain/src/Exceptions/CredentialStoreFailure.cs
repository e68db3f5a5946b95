namespace Zensavex.Domain.Exceptions;

public enum CredentialStoreFailure
{
    /// <summary>Anything not covered below.</summary>
    Unknown = 0,

    /// <summary>The store refused interactively; an unattended agent's is the usual case.</summary>
    AccessDenied = 1,

    /// <summary>The store is locked.</summary>
    Locked = 2,

    /// <summary>No service at all, or a service that did not answer.</summary>
    NotAvailable = 3,

    /// <summary>Backend not supported for the operation. Windows group entries, for one.</summary>
    NotSupported = 4,

    /// <summary>Stored bytes that do not decode; the entry is unusable.</summary>
    Corrupt = 5,

    /// <summary>Nothing is stored under the key.</summary>
    NotFound = 6
}

namespace Zensavex.Domain.Exceptions;

/// <summary>
/// What a credential-store problem means, classified at the adapter edge so high-level code can speak plainly about it without branching on SecretStorage's own vocabulary.
/// <c>NotAvailable</c> and <c>Locked</c> are conditions the user can fix (unlock the keyring, install a store) which must NOT be reported as the server rejecting the credential — conflating the two was one of ADR-0132's motivating mistakes, most directly since the visibility detector would otherwise imply every private repository required the user to sign out.
/// </summary>
public enum CredentialStoreFailure
{
    /// <summary>
    /// Unknown is zero. Locked and NotAvailable are conditions the user can fix and must not be
    /// shown as the server rejecting the credential.
    /// </summary>
    Unknown = 0,
    AccessDenied = 1,
    Locked = 2,
    NotAvailable = 3,
    NotSupported = 4,
}

using System;
using Zensavex.Domain.Exceptions;

namespace Zensavex.App.Services;

/// <summary>
/// Shared, platform-correct wording for credential-store failures. Kept outside the view models so
/// every caller states the same fact — including that keychain failures are this OS's, not GitHub's.
/// </summary>
internal static class CredentialErrorText
{
    /// <summary>
    /// The macOS case must stay above the general AccessDenied arm, since switch arms match in
    /// order; unknown failures fall back to the exception's own message.
    /// </summary>
    internal static string Describe(CredentialStoreException ex) => ex.Failure switch
    {
        CredentialStoreFailure.AccessDenied when OperatingSystem.IsMacOS() =>
            "macOS denied access to Zensavex's saved token. Try again and choose \"Always Allow\" when asked " +
            "for your login password. You can also re-enter the token.",
        CredentialStoreFailure.AccessDenied =>
            "The operating system denied access to Zensavex's saved token. Try again, or re-enter the token.",
        CredentialStoreFailure.StoreUnavailable =>
            "Your keychain is locked, so Zensavex cannot read its saved token. Unlock it and try again.",
        _ => ex.Message
    };
}

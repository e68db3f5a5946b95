using Zensavex.Domain.Exceptions;

namespace Zensavex.App.Services;

/// <summary>
/// Turns a <see cref="CredentialStoreException"/> into the sentence a validation screen
/// shows next to the token field.
///
/// One sentence, here, so the screens that show it cannot drift.
/// </summary>
internal static class CredentialErrorText
{
    /// <summary>
    /// Unlisted failure kinds fall through to the exception's own message, so a new failure value
    /// still shows some text.
    /// </summary>
    internal static string Describe(CredentialStoreException ex) => ex.Failure switch
    {
        CredentialStoreFailure.AccessDenied when OperatingSystem.IsMacOS() =>
            "macOS denied access to Zensavex's saved token. Try again and choose "
            + "\"Always Allow\" when asked for your login password. You can also re-enter the token.",
        CredentialStoreFailure.AccessDenied =>
            "The operating system denied access to Zensavex's saved token. Try again, "
            + "or re-enter the token.",
        CredentialStoreFailure.Locked =>
            "Your keychain is locked, so Zensavex cannot read its saved token. Unlock it and try again.",
        _ => ex.Message,
    };
}

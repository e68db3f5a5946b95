/*
 * Declares P/Invoke bindings into Security.framework for adding, finding, updating and deleting
 * keychain items and for reading the running code's signing information, plus a helper that turns
 * an OSStatus into text. Queries and results are Core Foundation objects held in SafeCFTypeHandle,
 * so callers own and release every handle they receive.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.Integrations.Credentials.Interop;

/// <summary>
/// Bindings to the keychain item and code signing functions in the macOS Security.framework.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class SecurityFramework
{
    /// <summary>
    /// Absolute framework path shared by every LibraryImport below.
    /// </summary>
    internal const string Lib = "/System/Library/Frameworks/Security.framework/Security";

    // OSStatus values.
    internal const int ErrSecSuccess = 0;
    internal const int ErrSecParam = -50;
    internal const int ErrSecUserCanceled = -128;
    internal const int ErrSecInvalidOwnerEdit = -25244;
    internal const int ErrSecAuthFailed = -25293;
    internal const int ErrSecDuplicateItem = -25299;
    internal const int ErrSecItemNotFound = -25300;
    internal const int ErrSecInteractionNotAllowed = -25308;
    internal const int ErrSecInteractionRequired = -25315;
    internal const int ErrSecInDarkWake = -25320;
    internal const int ErrSecMissingEntitlement = -34018;

    internal const uint SecCSDefaultFlags = 0;

    [LibraryImport(Lib)]
    private static partial nint SecCopyErrorMessageString(int status, nint reserved);

    /// <summary>
    /// The result pointer is raw, so passing IntPtr.Zero asks for no returned item.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial int SecItemAdd(SafeCFTypeHandle attributes, IntPtr result);

    [LibraryImport(Lib)]
    internal static partial int SecItemCopyMatching(SafeCFTypeHandle query, out SafeCFTypeHandle result);

    [LibraryImport(Lib)]
    internal static partial int SecItemUpdate(SafeCFTypeHandle query, SafeCFTypeHandle attributesToUpdate);

    [LibraryImport(Lib)]
    internal static partial int SecItemDelete(SafeCFTypeHandle query);

    /// <summary>
    /// The code signing calls chain: SecCodeCopySelf's handle feeds SecCodeCopyStaticCode, whose
    /// result feeds SecCodeCopySigningInformation.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial int SecCodeCopySelf(uint flags, out SafeCFTypeHandle self);

    [LibraryImport(Lib)]
    internal static partial int SecCodeCopyStaticCode(SafeCFTypeHandle code, uint flags, out SafeCFTypeHandle staticCode);

    [LibraryImport(Lib)]
    internal static partial int SecCodeCopySigningInformation(SafeCFTypeHandle code, uint flags, out SafeCFTypeHandle information);

    /// <summary>
    /// Looks up the human-readable description for an OSStatus, falling back to a generic text.
    /// </summary>
    internal static string ErrorMessage(int status)
    {
        IntPtr message = SecCopyErrorMessageString(status, IntPtr.Zero);
        if (message == IntPtr.Zero)
        {
            return "no description";
        }
        // The handle owns the copied string, so it is released once this block ends, even if
        // conversion throws, while the raw pointer stays readable inside.
        using (new SafeCFTypeHandle(message))
        {
            string? text = CoreFoundation.CFStringToString(message);
            // A null or empty conversion gets the same fallback as a missing message.
            return string.IsNullOrEmpty(text) ? "no description" : text;
        }
    }
}

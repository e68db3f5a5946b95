using System.Runtime.Versioning;

namespace Zensavex.Integrations.Credentials.Interop;

/// <summary>
/// Builds the Core Foundation values a keychain query is made of; here, a CFString.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class CFDictionaryBuilder
{
    /// <summary>A new CFString holding <paramref name="value"/>, released when the handle is disposed.</summary>
    internal static unsafe SafeCFTypeHandle NewString(string value)
    {
        fixed (char* chars = value)
        {
            return CoreFoundation.CFStringCreateWithCharacters(0, chars, value.Length);
        }
    }
}

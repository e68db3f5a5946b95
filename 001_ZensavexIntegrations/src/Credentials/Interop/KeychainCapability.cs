/*
 * Reports whether the running process's code signature carries a keychain-access-groups
 * entitlement. It calls SecCodeCopySelf, SecCodeCopyStaticCode and SecCodeCopySigningInformation
 * in that order, and each call takes the previous result. It then looks up the entitlement key in
 * the entitlements dictionary of the signing information.
 */
using System.Runtime.Versioning;

namespace Zensavex.Integrations.Credentials.Interop;

[SupportedOSPlatform("macos")]
internal static class KeychainCapability
{
    private const string KeychainAccessGroupsEntitlement = "keychain-access-groups";

    internal static bool HasKeychainAccessGroup()
    {
        try
        {
            // Any nonzero status from these Security calls is treated as having no entitlement,
            // not as an error.
            if (SecurityFramework.SecCodeCopySelf(0, out
                SafeCFTypeHandle code) != 0)
            {
                return false;
            }

            using (code)
            {
                if (SecurityFramework.SecCodeCopyStaticCode(code, 0, out
                    SafeCFTypeHandle staticCode) != 0)
                {
                    return false;
                }

                using (staticCode)
                {
                    if (SecurityFramework.SecCodeCopySigningInformation(
                            staticCode,
                            0,
                            out SafeCFTypeHandle info) != 0)
                    {
                        return false;
                    }

                    using (info)
                    {
                        if (info.IsInvalid)
                        {
                            return false;
                        }

                        // The entitlements dictionary is borrowed from info, so it is not released
                        // and is used only inside the using block for info. Only the key's
                        // presence is checked, not its value.
                        nint values = CoreFoundation.CFDictionaryGetValue(
                            info,
                            KeychainGlobals.SecCodeInfoEntitlementsDict);
                        if (values == IntPtr.Zero)
                        {
                            return false;
                        }

                        using SafeCFTypeHandle key = CFDictionaryBuilder.NewString(
                            KeychainAccessGroupsEntitlement);
                        return CoreFoundation.CFDictionaryGetValueRaw(values, key) !=
                            IntPtr.Zero;
                    }
                }
            }
        }
        catch (Exception)
        {
            // The first read of KeychainGlobals can throw from its static constructor when symbols
            // are missing. That exception, like any other here, becomes false.
            return false;
        }
    }
}

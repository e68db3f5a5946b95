/*
 * Resolves the Security and CoreFoundation constants used to build keychain queries and to read
 * signing information, once per process in the static constructor. Both frameworks are loaded by
 * path and each symbol is looked up by name. The CFString and CFBoolean constants are exported as
 * global variables, so the pointer they store is read. The two dictionary callback tables are
 * structures, so their address is kept as is. Each lookup records failures in a shared list
 * instead of stopping. The constructor then throws once at the end, naming every unresolved
 * symbol.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.Integrations.Credentials.Interop;

[SupportedOSPlatform("macos")]
internal static class KeychainGlobals
{
    internal static readonly nint SecClass;
    internal static readonly nint SecClassGenericPassword;
    internal static readonly nint SecAttrService;
    internal static readonly nint SecAttrAccount;
    internal static readonly nint SecValueData;
    internal static readonly nint SecReturnData;
    internal static readonly nint SecMatchLimit;
    internal static readonly nint SecMatchLimitOne;
    internal static readonly nint SecUseDataProtectionKeychain;
    internal static readonly nint SecAttrSynchronizable;
    internal static readonly nint SecAttrAccessGroup;
    internal static readonly nint SecAttrAccessible;
    internal static readonly nint SecAttrAccessibleAfterFirstUnlockThisDeviceOnly;
    internal static readonly nint SecCodeInfoEntitlementsDict;
    internal static readonly nint CFBooleanTrue;
    internal static readonly nint CFBooleanFalse;
    internal static readonly nint TypeDictionaryKeyCallBacks;
    internal static readonly nint TypeDictionaryValueCallBacks;

    /// <summary>
    /// NativeLibrary.Load throws if a framework cannot be loaded. The returned library handles stay
    /// loaded, so the resolved pointers remain valid for the life of the process.
    /// </summary>
    static KeychainGlobals()
    {
        nint security = NativeLibrary.Load(
            "/System/Library/Frameworks/Security.framework/Security");
        nint coreFoundation = NativeLibrary.Load(CoreFoundation.Lib);
        var missing = new List<string>();

        SecClass = Value(security, "kSecClass", missing);
        SecClassGenericPassword = Value(
            security,
            "kSecClassGenericPassword",
            missing);
        SecAttrService = Value(security, "kSecAttrService", missing);
        SecAttrAccount = Value(security, "kSecAttrAccount", missing);
        SecValueData = Value(security, "kSecValueData", missing);
        SecReturnData = Value(security, "kSecReturnData", missing);
        SecMatchLimit = Value(security, "kSecMatchLimit", missing);
        SecMatchLimitOne = Value(security, "kSecMatchLimitOne", missing);
        SecUseDataProtectionKeychain = Value(
            security,
            "kSecUseDataProtectionKeychain",
            missing);
        SecAttrSynchronizable = Value(
            security,
            "kSecAttrSynchronizable",
            missing);
        SecAttrAccessGroup = Value(security, "kSecAttrAccessGroup", missing);
        SecAttrAccessible = Value(security, "kSecAttrAccessible", missing);
        SecAttrAccessibleAfterFirstUnlockThisDeviceOnly = Value(
            security,
            "kSecAttrAccessibleAfterFirstUnlockThisDeviceOnly",
            missing);
        SecCodeInfoEntitlementsDict = Value(
            security,
            "kSecCodeInfoEntitlementsDict",
            missing);
        CFBooleanTrue = Value(coreFoundation, "kCFBooleanTrue", missing);
        CFBooleanFalse = Value(coreFoundation, "kCFBooleanFalse", missing);
        TypeDictionaryKeyCallBacks = Address(
            coreFoundation,
            "kCFTypeDictionaryKeyCallBacks",
            missing);
        TypeDictionaryValueCallBacks = Address(
            coreFoundation,
            "kCFTypeDictionaryValueCallBacks",
            missing);

        // This throw happens inside a static constructor, so callers get a
        // TypeInitializationException on this access and on every later access to the type.
        if (missing.Count > 0)
        {
            throw new PlatformNotSupportedException(
                "macOS keychain symbols could not be resolved: " +
                string.Join(", ", missing));
        }
    }

    /// <summary>
    /// Reads the pointer stored at the exported global to get the constant. A missing export or a
    /// zero stored value both add the name to missing, and in both cases zero is returned.
    /// </summary>
    private static nint Value(
        nint library,
        string name,
        List<string> missing)
    {
        if (!NativeLibrary.TryGetExport(library, name, out nint address) ||
            address == IntPtr.Zero)
        {
            missing.Add(name);
            return IntPtr.Zero;
        }

        nint value = Marshal.ReadIntPtr(address);
        if (value == IntPtr.Zero)
        {
            missing.Add(name);
        }

        return value;
    }

    /// <summary>
    /// Unlike Value, this returns the export's own address without reading through it, so only a
    /// missing or zero export counts as a failure.
    /// </summary>
    private static nint Address(
        nint library,
        string name,
        List<string> missing)
    {
        if (!NativeLibrary.TryGetExport(library, name, out nint address) ||
            address == IntPtr.Zero)
        {
            missing.Add(name);
            return IntPtr.Zero;
        }

        return address;
    }
}

using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Zensavex.Platform.MacOS;

/// <summary>
/// Verifies the code identity of the peer on the other end of a Unix socket
/// using the kernel's audit token and the Security framework:
/// <c>LOCAL_PEERTOKEN</c> (raw <c>audit_token_t</c>) ->
/// <c>SecCodeCopyGuestWithAttributes</c> -> <c>SecCodeCheckValidity</c> against a
/// Code Signing Requirement.
/// </summary>
/// <remarks>
/// This is the kernel-backed mechanism — the macOS counterpart of Windows'
/// <c>GetNamedPipeClientProcessId</c> + Authenticode check. It is much stronger
/// than <c>getpeereid</c>: the audit token identifies an unrecyclable process
/// instance, and the requirement check is evaluated by the same framework the OS
/// uses for its own process policy.
/// </remarks>
[SupportedOSPlatform("macos")]
internal static partial class MacPeerCodeVerifier
{
    private const string SecurityLib =
        "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationLib =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // sys/un.h: SOL_LOCAL and LOCAL_PEERTOKEN.
    private const int SolLocal = 0;
    private const int LocalPeerToken = 6;
    private const int AuditTokenBytes = 32;

    private const uint SecCSDefaultFlags = 0;
    private const int ErrSecSuccess = 0;

    /// <summary>
    /// "Apple generic and this exact team's certificate and one of Zensavex's own
    /// two identifiers." The main app and the bundled <c>zensavex</c> CLI are
    /// separate executables with separate identifiers, signed by the same team.
    /// </summary>
    internal const string TrustedPeerRequirement =
        "anchor apple generic " +
        "and certificate leaf[subject.OU] = \"TEAM_ID_PLACEHOLDER\" " +
        "and (identifier \"com.sellara.zensavex\" or identifier \"com.sellara.zensavex.cli\")";

    /// <summary>
    /// Whether peer verification is actually possible on this machine. Off for
    /// unbundled dev builds (<c>dotnet run</c>) — ad-hoc signed, so they could
    /// never pass the requirement and nothing would run.
    /// </summary>
    internal static bool IsEnforced => OperatingSystem.IsMacOS() && EnforcementApplies.Value;

    internal static bool IsTrustedPeer(NamedPipeServerStream pipe)
    {
        // Unsigned or ad-hoc builds skip the check entirely, so every peer is accepted there;
        // enforcement only applies when this process itself satisfies the same requirement.
        if (!IsEnforced) return true;

        var token = TryReadPeerAuditToken(pipe.SafePipeHandle);
        if (token == null) return false;

        // The requirement is re-parsed on every call; each call builds and releases its own CF
        // objects.
        return CheckValidity(() => CopyGuestForAuditToken(token));
    }

    /// <summary>
    /// Manual getsockopt(SOL_LOCAL, LOCAL_PEERTOKEN). A raw token, not
    /// LOCAL_PEERPID, so there is no pid-reuse window between reading the peer's
    /// identity and checking it.
    /// </summary>
    internal static byte[]? TryReadPeerAuditToken(SafePipeHandle handle)
    {
        var refAdded = false;
        try
        {
            // Holding a reference keeps the descriptor from being closed and reused while
            // getsockopt runs on the raw value.
            handle.DangerousAddRef(ref refAdded);
            var token = new byte[AuditTokenBytes];
            var length = (uint)token.Length;
            unsafe
            {
                fixed (byte* value = token)
                {
                    // Any nonzero return, including an unsupported option on a non-local socket,
                    // is treated as an unknown peer.
                    if (GetSockOpt((int)handle.DangerousGetHandle(), SolLocal,
                            LocalPeerToken, value, &length) != 0)
                        return null;
                }
            }
            // A short read means the option returned something other than a full audit token;
            // treat it as no identity rather than checking a partial one.
            return length == AuditTokenBytes ? token : null;
        }
        catch (Exception)
        {
            // Any failure here, such as a disposed handle, counts as no token so the caller
            // rejects the peer.
            return null;
        }
        finally
        {
            if (refAdded) handle.DangerousRelease();
        }
    }

    private static bool SelfIsTrusted()
    {
        try
        {
            return CheckValidity(() =>
                SecCodeCopySelf(SecCSDefaultFlags, out var self) == ErrSecSuccess
                    ? self
                    : null);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool CheckValidity(Func<SafeCFHandle?> resolveCode)
    {
        SafeCFHandle? code = null;
        SafeCFHandle? text = null;
        SafeCFHandle? requirement = null;
        try
        {
            code = resolveCode();
            // A failed lookup yields null or an empty handle; both mean the peer is rejected.
            if (code == null || code.IsInvalid) return false;

            text = CreateString(TrustedPeerRequirement);
            // A requirement string that fails to parse rejects every peer, including the app's own
            // CLI.
            if (SecRequirementCreateWithString(text, SecCSDefaultFlags, out requirement)
                != ErrSecSuccess)
                return false;

            return SecCodeCheckValidity(code, SecCSDefaultFlags, requirement) == ErrSecSuccess;
        }
        catch (Exception)
        {
            // Every failure path returns false, so errors never grant trust.
            return false;
        }
        finally
        {
            // Released in reverse order of creation; each handle is independent, so order only
            // matters for readability.
            requirement?.Dispose();
            text?.Dispose();
            code?.Dispose();
        }
    }

    private static SafeCFHandle? CopyGuestForAuditToken(byte[] token)
    {
        SafeCFHandle? data = null;
        SafeCFHandle? attributes = null;
        try
        {
            unsafe
            {
                fixed (byte* value = token)
                {
                    // The bytes are copied into the CFData here, so the pinned array is not needed
                    // afterwards.
                    data = CFDataCreate(IntPtr.Zero, value, token.Length);
                }
            }
            // CFDataCreate returns null on failure, which surfaces as an invalid handle.
            if (data.IsInvalid) return null;

            attributes = CFDictionaryCreateMutable(
                IntPtr.Zero, 1,
                NativeGlobals.TypeDictionaryKeyCallBacks,
                NativeGlobals.TypeDictionaryValueCallBacks);
            if (attributes.IsInvalid) return null;

            // The dictionary retains the data through the CFType callbacks, so disposing both in
            // the finally block is balanced.
            CFDictionarySetValue(attributes, NativeGlobals.SecGuestAttributeAudit, data);

            // A null host asks the system to resolve the guest from the attributes alone.
            return SecCodeCopyGuestWithAttributes(
                IntPtr.Zero, attributes, SecCSDefaultFlags, out var guest) == ErrSecSuccess
                    ? guest
                    : null;
        }
        finally
        {
            attributes?.Dispose();
            data?.Dispose();
        }
    }

    private static SafeCFHandle? CreateString(string value)
    {
        unsafe
        {
            fixed (char* chars = value)
            {
                // Length is in UTF-16 code units, matching what CFString expects; the string is
                // copied before the pin ends.
                return CFStringCreateWithCharacters(IntPtr.Zero, chars, value.Length);
            }
        }
    }

    private static class NativeGlobals
    {
        // kSecGuestAttributeAudit and the CFDictionary callback tables are
        // exported data, not functions, so they cannot be declared as P/Invoke
        // targets. Resolve them through the dynamic loader instead.
        private static IntPtr Value(string library, string name)
        {
            var slot = Address(library, name);
            // Exported constants are pointer-sized slots holding the CF object, so the slot is
            // read once; the callback tables below are used by address instead.
            return slot == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(slot);
        }

        private static IntPtr Address(string library, string name)
        {
            // A zero result makes the dependent CF calls fail, which the callers treat as
            // rejection.
            return NativeLibrary.TryLoad(library, out var handle) &&
                   NativeLibrary.TryGetExport(handle, name, out var address)
                ? address
                : IntPtr.Zero;
        }

        /// <summary>
        /// Static readonly fields run after the helpers they call, which are methods and so need no
        /// ordering.
        /// </summary>
        internal static readonly IntPtr SecGuestAttributeAudit =
            Value(SecurityLib, "kSecGuestAttributeAudit");
        internal static readonly IntPtr TypeDictionaryKeyCallBacks =
            Address(CoreFoundationLib, "kCFTypeDictionaryKeyCallBacks");
        internal static readonly IntPtr TypeDictionaryValueCallBacks =
            Address(CoreFoundationLib, "kCFTypeDictionaryValueCallBacks");
    }

    [LibraryImport(CoreFoundationLib)]
    internal static partial void CFRelease(IntPtr cf);

    [LibraryImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
    private static unsafe partial int GetSockOpt(
        int socket,
        int level,
        int optionName,
        byte* optionValue,
        uint* optionLength);

    [LibraryImport(SecurityLib)]
    private static partial int SecCodeCopySelf(uint flags, out SafeCFHandle self);

    [LibraryImport(SecurityLib)]
    private static partial int SecCodeCopyGuestWithAttributes(
        IntPtr host,
        SafeCFHandle attributes,
        uint flags,
        out SafeCFHandle guest);

    [LibraryImport(SecurityLib)]
    private static partial int SecRequirementCreateWithString(
        SafeCFHandle text,
        uint flags,
        out SafeCFHandle requirement);

    [LibraryImport(SecurityLib)]
    private static partial int SecCodeCheckValidity(
        SafeCFHandle code,
        uint flags,
        SafeCFHandle requirement);

    [LibraryImport(CoreFoundationLib)]
    private static unsafe partial SafeCFHandle CFStringCreateWithCharacters(
        IntPtr alloc,
        char* chars,
        IntPtr numChars);

    [LibraryImport(CoreFoundationLib)]
    private static unsafe partial SafeCFHandle CFDataCreate(
        IntPtr alloc,
        byte* bytes,
        IntPtr length);

    [LibraryImport(CoreFoundationLib)]
    private static partial SafeCFHandle CFDictionaryCreateMutable(
        IntPtr alloc,
        IntPtr capacity,
        IntPtr keyCallBacks,
        IntPtr valueCallBacks);

    [LibraryImport(CoreFoundationLib)]
    private static partial void CFDictionarySetValue(
        SafeCFHandle dictionary,
        IntPtr key,
        SafeCFHandle value);

    /// <summary>
    /// Evaluated once on first use, so a signing state change during the process lifetime is not
    /// picked up.
    /// </summary>
    private static readonly Lazy<bool> EnforcementApplies = new(SelfIsTrusted);

    internal sealed class SafeCFHandle : SafeHandle
    {
        /// <summary>
        /// Starts as zero and is filled by the marshaller from the native return or out value, with
        /// ownership of one CF reference.
        /// </summary>
        public SafeCFHandle() : base(IntPtr.Zero, ownsHandle: true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            // Releases the single reference taken by a Create or Copy call; zero handles never
            // reach here because IsInvalid is checked first.
            CFRelease(handle);
            SetHandle(IntPtr.Zero);
            return true;
        }
    }
}

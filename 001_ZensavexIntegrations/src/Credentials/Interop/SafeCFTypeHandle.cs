/*
 * Owns one CoreFoundation reference and releases it with CFRelease once, on disposal or
 * finalization. A zero handle counts as invalid, so a failed create or copy result never reaches
 * ReleaseHandle.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.Integrations.Credentials.Interop;

[SupportedOSPlatform("macos")]
internal sealed class SafeCFTypeHandle : SafeHandle
{
    public SafeCFTypeHandle()
        : base(IntPtr.Zero, true)
    {
    }

    internal SafeCFTypeHandle(nint handle)
        : base(IntPtr.Zero, true)
    {
        SetHandle(handle);
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        CoreFoundation.CFRelease(handle);
        SetHandle(IntPtr.Zero);
        return true;
    }
}

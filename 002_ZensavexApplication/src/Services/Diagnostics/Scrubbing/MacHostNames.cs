using System.Runtime.InteropServices;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Reads a Mac's user-visible computer name and its local host name through
/// SystemConfiguration; neither is necessarily what
/// <see cref="Environment.MachineName"/> returns.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacHostNames
{
    /// <summary>
    /// The frameworks are loaded by absolute path from their system location.
    /// </summary>
    private const string SystemConfiguration = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>The computer name shown in System Settings, or null when it cannot be read.</summary>
    public static string? ComputerName() => Read(() => SCDynamicStoreCopyComputerName(nint.Zero, nint.Zero));

    /// <summary>The local host name used for <c>.local</c>, or null when it cannot be read.</summary>
    public static string? LocalHostName() => Read(() => SCDynamicStoreCopyLocalHostName(nint.Zero));

    /// <summary>Names longer than this are ignored.</summary>
    private const int MaxNameLength = 256;

    [DllImport(SystemConfiguration)]
    private static extern nint SCDynamicStoreCopyComputerName(nint store, nint nameEncoding);

    [DllImport(SystemConfiguration)]
    private static extern nint SCDynamicStoreCopyLocalHostName(nint store);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringGetLength(nint theString);

    [DllImport(CoreFoundation)]
    private static extern void CFStringGetCharacters(nint theString, CFRange range, [Out] ushort[] buffer);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint cf);

    private static string? Read(Func<nint> copy)
    {
        var reference = copy();
        if (reference == nint.Zero)
        {
            return null;
        }

        try
        {
            // An empty name or one longer than MaxNameLength is read as null, and that length also
            // sizes the buffer.
            var length = CFStringGetLength(reference);
            if (length <= 0 || length > MaxNameLength)
            {
                return null;
            }

            // A length within 1..256 so the cast to int cannot overflow.
            var buffer = new ushort[(int)length];
            CFStringGetCharacters(reference, new CFRange(0, length), buffer);

            // UTF-16 code units are copied as chars one for one, so surrogate pairs stay whole.
            var chars = new char[buffer.Length];
            for (var i = 0; i < buffer.Length; i++)
            {
                chars[i] = (char)buffer[i];
            }

            var value = new string(chars).Trim();
            return value.Length == 0 ? null : value;
        }
        finally
        {
            // The Copy functions return an owned reference, released here on every path once it
            // was non-null.
            CFRelease(reference);
        }
    }

    /// <summary>
    /// Matches CFRange's layout of two CFIndex fields, both pointer-sized.
    /// </summary>
    private readonly struct CFRange(nint location, nint length)
    {
        public readonly nint Location = location;
        public readonly nint Length = length;
    }
}

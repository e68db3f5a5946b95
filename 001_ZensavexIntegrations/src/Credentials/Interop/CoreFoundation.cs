/*
 * Declares the CoreFoundation entry points the keychain interop uses, and converts CFString
 * references to .NET strings. Functions that create a value return an owned reference wrapped in
 * SafeCFTypeHandle, so disposing the handle performs the matching CFRelease. The
 * CFDictionaryGetValue variants return bare nint pointers that are borrowed from the dictionary
 * and are not released. CFStringToString asks CoreFoundation for the string's UTF-8 bytes in a
 * CFData, then decodes them with Encoding.UTF8.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Zensavex.Integrations.Credentials.Interop;

[SupportedOSPlatform("macos")]
internal static partial class CoreFoundation
{
    internal const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    internal enum CFStringEncoding : uint
    {
        Utf8 = 0x08000100,
    }

    [DllImport(Lib, EntryPoint = "CFRelease")]
    internal static extern void CFRelease(nint cf);

    [LibraryImport(Lib)]
    internal static partial nuint CFGetTypeID(SafeCFTypeHandle cf);

    [LibraryImport(Lib)]
    internal static partial nuint CFDataGetTypeID();

    [LibraryImport(Lib)]
    internal static unsafe partial SafeCFTypeHandle CFStringCreateWithCharacters(
        nint alloc,
        char* chars,
        nint numChars);

    [LibraryImport(Lib)]
    internal static unsafe partial SafeCFTypeHandle CFDataCreate(
        nint alloc,
        byte* bytes,
        nint length);

    [LibraryImport(Lib)]
    internal static unsafe partial byte* CFDataGetBytePtr(SafeCFTypeHandle data);

    [LibraryImport(Lib)]
    internal static partial nint CFDataGetLength(SafeCFTypeHandle data);

    [LibraryImport(Lib)]
    internal static partial SafeCFTypeHandle CFDictionaryCreateMutable(
        nint alloc,
        nint capacity,
        nint keyCallBacks,
        nint valueCallBacks);

    [LibraryImport(Lib)]
    internal static partial void CFDictionarySetValue(
        SafeCFTypeHandle dict,
        nint key,
        nint value);

    [LibraryImport(Lib)]
    internal static partial void CFDictionarySetValue(
        SafeCFTypeHandle dict,
        nint key,
        SafeCFTypeHandle value);

    [LibraryImport(Lib)]
    internal static partial nint CFDictionaryGetValue(
        SafeCFTypeHandle dict,
        nint key);

    /// <summary>
    /// Takes the dictionary as a raw borrowed pointer, such as a nested dictionary returned by
    /// CFDictionaryGetValue, which has no handle of its own.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "CFDictionaryGetValue")]
    internal static partial nint CFDictionaryGetValueRaw(
        nint dict,
        SafeCFTypeHandle key);

    [LibraryImport(Lib)]
    private static partial SafeCFTypeHandle CFStringCreateExternalRepresentation(
        nint alloc,
        nint s,
        CFStringEncoding encoding,
        byte lossByte);

    /// <summary>
    /// A zero pointer, a failed conversion, an empty CFData or a null byte pointer all yield
    /// string.Empty, so callers cannot tell an empty string from a failure.
    /// </summary>
    internal static unsafe string CFStringToString(nint s)
    {
        if (s == IntPtr.Zero)
        {
            return string.Empty;
        }

        using SafeCFTypeHandle data = CFStringCreateExternalRepresentation(
            IntPtr.Zero,
            s,
            CFStringEncoding.Utf8,
            0);
        if (data.IsInvalid)
        {
            return string.Empty;
        }

        bool addRef = false;
        try
        {
            // DangerousAddRef keeps the CFData from being released while its raw byte pointer is
            // read, and the finally block drops that reference only if it was taken.
            data.DangerousAddRef(ref addRef);
            nint length = CFDataGetLength(data);
            if (length <= 0)
            {
                return string.Empty;
            }

            byte* bytes = CFDataGetBytePtr(data);
            // The checked cast throws OverflowException rather than truncating if the CFData is
            // longer than int.MaxValue bytes.
            return bytes == null
                ? string.Empty
                : Encoding.UTF8.GetString(bytes, checked((int)length));
        }
        finally
        {
            if (addRef)
            {
                data.DangerousRelease();
            }
        }
    }
}

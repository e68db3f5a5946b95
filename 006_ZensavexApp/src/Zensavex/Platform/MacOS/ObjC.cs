/*
 * Binds the Objective-C runtime entry points from libobjc with LibraryImport and layers small
 * helpers on them for classes, selectors, NSString, NSData and the shared NSApplication. Objects,
 * classes, selectors and pointers all travel as nint, and 0 stands for nil. Callers pick the Send
 * overload whose argument count matches the selector.
 */
using System.Runtime.InteropServices;

namespace Zensavex.Platform.MacOS;

/// <summary>
/// The few Objective-C runtime calls the macOS classes make (AppKit, Foundation and
/// UserNotifications are reached through <c>objc_msgSend</c>).
/// </summary>
internal static partial class ObjC
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    [LibraryImport(LibObjC, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint objc_getClass(string name);

    [LibraryImport(LibObjC, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint sel_registerName(string name);

    [LibraryImport(LibObjC, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [LibraryImport(LibObjC)]
    public static partial void objc_registerClassPair(nint cls);

    [LibraryImport(LibObjC, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool class_addMethod(nint cls, nint selector, nint imp, string types);

    /// <summary>
    /// Every Send overload binds the same objc_msgSend symbol with a different fixed arity. Only
    /// integer and pointer-sized arguments and results fit these signatures.
    /// </summary>
    [LibraryImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector);

    [LibraryImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, nint arg1);

    [LibraryImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, nint arg1, nint arg2);

    [LibraryImport(LibObjC, EntryPoint = "objc_msgSend")]
    public static partial nint Send(nint receiver, nint selector, nint arg1, nint arg2, nint arg3);

    /// <summary>
    /// Reads the return as a one-byte BOOL (I1) rather than a pointer-sized value.
    /// </summary>
    [LibraryImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool SendBool(nint receiver, nint selector, nint arg1, nint arg2, nint arg3);

    /// <summary>
    /// Looks the selector up through sel_registerName on every call, with no cache here.
    /// </summary>
    public static nint Sel(string name) => sel_registerName(name);

    public static nint Class(string name) => objc_getClass(name);

    /// <summary>An autoreleased NSString, or nil for null.</summary>
    public static nint NSString(string? value)
    {
        if (value is null)
        {
            return 0;
        }
        // stringWithUTF8String: needs a null-terminated UTF-8 C string, so the managed string is
        // copied into unmanaged memory first. The finally frees that buffer once the NSString has
        // been created.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return Send(Class("NSString"), Sel("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>The managed copy of an NSString, or null for nil.</summary>
    public static string? ToManaged(nint nsString) =>
        nsString == 0 ? null : Marshal.PtrToStringUTF8(Send(nsString, Sel("UTF8String")));

    /// <summary>An autoreleased NSData holding a copy of <paramref name="bytes"/>.</summary>
    public static unsafe nint NSData(byte[] bytes)
    {
        // The array stays pinned only while dataWithBytes:length: copies it. For an empty array, p
        // is null and the length is 0.
        fixed (byte* p = bytes)
        {
            return Send(Class("NSData"), Sel("dataWithBytes:length:"), (nint)p, bytes.Length);
        }
    }

    /// <summary>The shared NSApplication.</summary>
    public static nint SharedApplication() => Send(Class("NSApplication"), Sel("sharedApplication"));
}

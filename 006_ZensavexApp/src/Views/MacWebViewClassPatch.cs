using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.App.Views;

/// <summary>
/// Shared Objective-C runtime primitives for the macOS WKWebView interop layer.
/// KVO may swap an observed instance's <c>isa</c> for an <c>NSKVONotifying_*</c>
/// subclass. Every piece of interop here therefore patches the <b>reported</b>
/// class (<c>-[NSObject class]</c>) only after checking that it lies on the
/// instance's superclass chain. It does not assume that the <c>isa</c> matches.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWebViewClassPatch
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Assign policy stores the raw pointer without retaining it, so the association never keeps
    /// the value alive.
    /// </summary>
    private const nuint AssociationAssign = 0; // OBJC_ASSOCIATION_ASSIGN
    // Real hierarchies are ~3-4 deep; the bound only guards against pathological
    // chains.
    private const int MaxClassChainHops = 64;

    [DllImport(LibObjC)] internal static extern nint sel_registerName(string name);
    [DllImport(LibObjC)] internal static extern nint object_getClass(nint obj);
    [DllImport(LibObjC)] internal static extern nint class_getSuperclass(nint cls);
    [DllImport(LibObjC)] private static extern nint class_getInstanceMethod(nint cls, nint sel);
    [DllImport(LibObjC)] private static extern nint method_getImplementation(nint method);
    [DllImport(LibObjC)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool class_addMethod(nint cls, nint sel, nint imp, string types);
    [DllImport(LibObjC)] internal static extern nint class_replaceMethod(nint cls, nint sel, nint imp, string types);
    [DllImport(LibObjC)] private static extern void objc_setAssociatedObject(nint obj, nint key, nint value, nuint policy);
    [DllImport(LibObjC)] internal static extern nint objc_getAssociatedObject(nint obj, nint key);
    /// <summary>
    /// This binding is only valid for selectors that take no arguments and return a pointer-sized
    /// value.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);

    private static readonly nint SelClass = sel_registerName("class");

    /// <summary>
    /// Resolves the class that <paramref name="obj"/> reports through
    /// <c>-[NSObject class]</c>. It also reports whether that class differs from the
    /// <c>isa</c> that <c>object_getClass</c> returns. A difference means that an
    /// <c>NSKVONotifying_*</c> subclass is installed on the instance.
    /// Returns <c>true</c> only when the reported class lies on the <c>isa</c>'s
    /// superclass chain.
    /// </summary>
    internal static bool TryGetReportedClass(nint obj, out nint reported, out bool isaDiffers)
    {
        var isa = object_getClass(obj);
        // Messaging -class goes through any override. A KVO subclass can therefore report its
        // original class here while object_getClass returns the subclass.
        reported = IntPtr_objc_msgSend(obj, SelClass);
        isaDiffers = isa != reported;

        // A nil reply fails the check. isaDiffers is still set, and for any non-nil isa it is then
        // true.
        if (reported == nint.Zero)
        {
            return false;
        }

        // Validate BEFORE patching: walk the chain and require it to pass
        // through the reported class.
        var current = isa;
        // Hop 0 tests the isa itself, so an unobserved instance succeeds at once. A chain deeper
        // than 64 classes fails even if it contains the reported class.
        for (var hops = 0; current != nint.Zero && hops < MaxClassChainHops; hops++, current = class_getSuperclass(current))
        {
            if (current == reported)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns the <c>IMP</c> that <paramref name="cls"/> resolves for <paramref name="sel"/>,
    /// including inherited ones. Returns zero if no implementation exists.</summary>
    internal static nint ImplementationOf(nint cls, nint sel)
    {
        // class_getInstanceMethod also searches superclasses, so the IMP may belong to an ancestor
        // rather than to cls.
        var method = class_getInstanceMethod(cls, sel);
        return method != nint.Zero ? method_getImplementation(method) : nint.Zero;
    }

    internal static void SetAssociatedPointer(nint obj, nint key, nint value)
    {
        objc_setAssociatedObject(obj, key, value, AssociationAssign);
    }

}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace Zensavex.App.Views;

/// <summary>
/// Makes the native WKWebView transparent to OS file drags (Finder drops).
///
/// <para>
/// The WKWebView instance is given a runtime subclass whose AppKit-private
/// <c>_hitTest:dragTypes:</c> override reports a miss, so drag routing skips the
/// WebView and its subviews. The WebView's own registered drag types are cleared,
/// and the nearest ancestor that registers drag types is extended with the
/// Finder/URL pasteboard types it lacks, so OS drags route to that ancestor.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWebViewDragInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string SubclassPrefix = "ZensavexDropTransparent_";

    // original WKWebView class -> drop-transparency subclass
    private static readonly ConcurrentDictionary<IntPtr, IntPtr> SubclassByOriginal = new();

    private static readonly IntPtr SelRegisteredDraggedTypes = sel_registerName("registeredDraggedTypes");
    private static readonly IntPtr SelCount = sel_registerName("count");
    private static readonly IntPtr SelUnregisterDraggedTypes = sel_registerName("unregisterDraggedTypes");
    private static readonly IntPtr SelHitTestDragTypes = sel_registerName("_hitTest:dragTypes:");

    // Native Handle Checklist rule: a C# delegate handed to an external runtime as a
    // method implementation must live as long as the dispatch table that references it.
    private static readonly HitTestDragTypesDelegate NilHitTestImp = (_, _, _, _) => IntPtr.Zero;

    /// <summary>
    /// Neutralize the WebView for OS-drag routing. Returns null when the platform
    /// handle is not WKWebView-backed, otherwise (drop-transparency installed?,
    /// registered types cleared, any-drag superview rearmed?) for diagnostics.
    /// </summary>
    public static (bool TransparencyInstalled, int TypesCleared, bool SuperviewRearmed)? NeutralizeDragRouting(
        IPlatformHandle handle)
    {
        if (handle is not IAppleWKWebViewPlatformHandle wk)
            return null;

        var view = wk.WKWebView;
        if (view == IntPtr.Zero)
            return null;

        return NeutralizeDragRouting(view);
    }

    internal static (bool TransparencyInstalled, int TypesCleared, bool SuperviewRearmed) NeutralizeDragRouting(
        IntPtr view)
    {
        // Overriding the hit test comes first, so even if the view or its subviews still hold
        // registrations, drag routing skips them.
        var installed = InstallDropTransparencyOverride(view);

        var types = IntPtr_objc_msgSend(view, SelRegisteredDraggedTypes);
        // The count is cast to int; a zero or missing array means there is nothing to unregister,
        // and TypesCleared reports 0.
        var typeCount = types == IntPtr.Zero ? 0 : (int)IntPtr_objc_msgSend(types, SelCount);
        if (typeCount > 0)
            Void_objc_msgSend(view, SelUnregisterDraggedTypes);

        // The ancestor is given the OS drag types after the view has lost its own, so the drop
        // lands on the ancestor instead.
        var rearmed = EnsureRegisteredAncestorAcceptsOsDrags(view);

        return (installed, typeCount, rearmed);
    }

    /// <summary>
    /// Locate the nearest superview that registers any drag types and re-register
    /// it with the Finder/URL pasteboard types it lacks. Scan depth is capped, and a
    /// superview whose registration already covers the set is left alone.
    /// </summary>
    private static bool EnsureRegisteredAncestorAcceptsOsDrags(IntPtr view)
    {
        var ancestor = view;
        var ancestorTypes = IntPtr.Zero;
        // The walk stops after 64 levels; a hierarchy deeper than that with no registering
        // ancestor is treated as having none.
        for (var depth = 0; depth < 64; depth++)
        {
            // Starting from the view itself, the first step moves to its direct superview, so the
            // WebView's own registration is never picked.
            ancestor = IntPtr_objc_msgSend(ancestor, SelSuperview);
            if (ancestor == IntPtr.Zero)
                return false;
            var types = IntPtr_objc_msgSend(ancestor, SelRegisteredDraggedTypes);
            // An ancestor whose array exists but is empty is skipped, and the walk keeps climbing.
            if (types != IntPtr.Zero && (int)IntPtr_objc_msgSend(types, SelCount) > 0)
            {
                ancestorTypes = types;
                break;
            }
        }
        if (ancestorTypes == IntPtr.Zero)
            return false;

        // Existing types are collected so re-registration keeps them; registerForDraggedTypes:
        // replaces rather than adds to the set.
        var registered = new HashSet<string>(StringComparer.Ordinal);
        var registeredCount = (int)IntPtr_objc_msgSend(ancestorTypes, SelCount);
        for (var i = 0; i < registeredCount; i++)
        {
            var nsStringPtr = IntPtr_objc_msgSend(
                IntPtr_objc_msgSend_nuint(ancestorTypes, SelObjectAtIndex, (UIntPtr)i), SelUtf8String);
            var registeredType = Marshal.PtrToStringUTF8(nsStringPtr);
            // Entries whose UTF8String is null are dropped and will not be re-registered.
            if (registeredType != null) registered.Add(registeredType);
        }

        var missing = false;
        foreach (var typeName in OsDragTypesToEnsure)
        {
            if (!registered.Contains(typeName))
            {
                missing = true;
                break;
            }
        }
        // Nothing is re-registered when every required type is already present, which keeps
        // repeated calls from re-registering each time.
        if (!missing) return false;

        // The array is built from the existing types and then the missing ones, e.g. 2 existing
        // plus 7 required with 1 overlap gives 8 entries.
        var mutableTypes = IntPtr_objc_msgSend(objc_getClass("NSMutableArray"), SelArray);
        // HashSet order is unspecified, so the order of existing types in the new registration can
        // differ from before.
        foreach (var registeredType in registered)
        {
            IntPtr_objc_msgSend_id(mutableTypes, SelAddObject, IntPtr_objc_msgSend_utf8(
                objc_getClass("NSString"), SelStringWithUtf8, registeredType));
        }
        foreach (var typeName in OsDragTypesToEnsure)
        {
            if (!registered.Contains(typeName))
            {
                IntPtr_objc_msgSend_id(mutableTypes, SelAddObject, IntPtr_objc_msgSend_utf8(
                    objc_getClass("NSString"), SelStringWithUtf8, typeName));
            }
        }
        IntPtr_objc_msgSend_id(ancestor, SelRegisterForDraggedTypes, mutableTypes);
        return true;
    }

    /// <summary>
    /// Swap the WKWebView instance's runtime class for a cached (per original
    /// class) ad-hoc subclass whose <c>_hitTest:dragTypes:</c> returns nil so
    /// drag routing skips the WebView and its subviews. Returns false when the
    /// instance already carries our override.
    /// </summary>
    private static bool InstallDropTransparencyOverride(IntPtr view)
    {
        var originalClass = object_getClass(view);
        var currentName = Marshal.PtrToStringAnsi(class_getName(originalClass)) ?? string.Empty;
        // An instance already on a drop-transparency subclass is left alone, so calling
        // NeutralizeDragRouting again does not stack subclasses.
        if (currentName.StartsWith(SubclassPrefix, StringComparison.Ordinal))
            return false;

        // The cache key is the original class, so every WKWebView of that class shares one
        // subclass and one class-pair registration.
        var neutralSubclass = SubclassByOriginal.GetOrAdd(originalClass, cls =>
        {
            // The name is derived from the original class name, so the runtime name stays unique
            // per original class.
            var name = SubclassPrefix + currentName;
            var sub = objc_allocateClassPair(cls, name, IntPtr.Zero);
            if (sub == IntPtr.Zero)
            {
                // A class pair with this name already exists — reuse it.
                var existing = objc_getClass(name);
                if (existing == IntPtr.Zero)
                    throw new InvalidOperationException($"objc class pair '{name}' could not be allocated or resolved.");
                return existing;
            }

            // The type string declares an object return, self, _cmd, a CGPoint of two doubles, and
            // an object argument.
            class_addMethod(sub, SelHitTestDragTypes,
                Marshal.GetFunctionPointerForDelegate(NilHitTestImp),
                "@@:^{CGPoint=dd}@");

            objc_registerClassPair(sub);
            return sub;
        });

        // Only this instance is retargeted; other WKWebViews of the same class keep normal drag
        // hit-testing until they are neutralized too.
        object_setClass(view, neutralSubclass);
        return true;
    }

    // Finder/URL pasteboard set the registered ancestor must accept.
    private static readonly string[] OsDragTypesToEnsure = new[]
    {
        "public.file-url",
        "NSFilenamesPboardType",
        "CorePasteboardFlavorType 0x6675726C",
        "Apple URL pasteboard type",
        "com.apple.finder.node",
        "public.utf8-plain-text",
        "NSStringPboardType"
    };
    private static readonly IntPtr SelSuperview = sel_registerName("superview");
    private static readonly IntPtr SelRegisterForDraggedTypes = sel_registerName("registerForDraggedTypes:");
    private static readonly IntPtr SelObjectAtIndex = sel_registerName("objectAtIndex:");
    private static readonly IntPtr SelUtf8String = sel_registerName("UTF8String");
    private static readonly IntPtr SelStringWithUtf8 = sel_registerName("stringWithUTF8String:");
    private static readonly IntPtr SelAddObject = sel_registerName("addObject:");
    private static readonly IntPtr SelArray = sel_registerName("array");

    // _hitTest:dragTypes: (an NSView-private method) returns the view that accepts
    // the given drag types at a point. The override returns nil whatever the point,
    // keeping this view (and its natively-registered drag types) out of drag hit-tests.
    private delegate IntPtr HitTestDragTypesDelegate(IntPtr self, IntPtr cmd, IntPtr point, IntPtr types);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "object_getClass")]
    private static extern IntPtr object_getClass(IntPtr obj);

    [DllImport(LibObjC, EntryPoint = "object_setClass")]
    private static extern IntPtr object_setClass(IntPtr obj, IntPtr cls);

    [DllImport(LibObjC, EntryPoint = "class_getName")]
    private static extern IntPtr class_getName(IntPtr cls);

    [DllImport(LibObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

    [DllImport(LibObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(IntPtr cls);

    [DllImport(LibObjC, EntryPoint = "class_addMethod")]
    private static extern bool class_addMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void Void_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend_id(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend_utf8(IntPtr receiver, IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend_nuint(IntPtr receiver, IntPtr selector, UIntPtr arg);
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace Zensavex.App.Views;

/// <summary>
/// Stops an Avalonia-hosted <c>WKWebView</c> from claiming OS drags for itself.
/// This lets the host window still receive those drags. The interop performs
/// three steps:
/// <list type="number">
/// <item>It installs a gated hit-test override on the WebView's reported class
/// and marks the view.</item>
/// <item>It unregisters the drag types that the WebView registered for itself.</item>
/// <item>It makes sure that the nearest ancestor registered for drags also accepts
/// the OS drag types.</item>
/// </list>
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class MacWebViewDragInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    // Objective-C type encoding of the hit-test override IMP.
    private const string HitTestTypes = "@@:^{CGPoint=dd}@";

    private static readonly nint SelRegisteredDraggedTypes = sel_registerName("registeredDraggedTypes");
    private static readonly nint SelCount = sel_registerName("count");
    private static readonly nint SelUnregisterDraggedTypes = sel_registerName("unregisterDraggedTypes");

    private static readonly nint SelHitTestDragTypes =
        sel_registerName("hitTestDragTypes:withEvent:drag:types:");
    // Associated-object key marking a WebView whose override is installed.
    private static readonly nint DropTransparentMark = sel_registerName("_zensavexDropTransparent");

    private static readonly nint SelSuperview = sel_registerName("superview");
    private static readonly nint SelRegisterForDraggedTypes = sel_registerName("registerForDraggedTypes:");
    private static readonly nint SelObjectAtIndex = sel_registerName("objectAtIndex:");
    private static readonly nint SelUtf8String = sel_registerName("UTF8String");
    private static readonly nint SelStringWithUtf8 = sel_registerName("stringWithUTF8String:");
    private static readonly nint SelAddObject = sel_registerName("addObject:");
    private static readonly nint SelArray = sel_registerName("array");

    // The OS drag types that the registered ancestor must accept.
    private static readonly string[] OsDragTypesToEnsure =
    [
        "NSFilenamesPboardType",
        "public.url",
        "public.url-name",
        "public.text",
        "com.apple.weburl",
        "com.apple.webarchive",
    ];

    /// <summary>
    /// Gate serializes installs. GatedHitTest reads OriginalByClass without it, which is why the
    /// dictionary is concurrent.
    /// </summary>
    private static readonly Lock Gate = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<nint, nint> OriginalByClass = new();
    // The gated hit-test (HitTestTypes: id self, SEL, CGPoint*, id types -> id): a marked WebView answers
    // no drag hit-test, so OS drags reach the registered ancestor; any other view runs its class's
    // original implementation (t_running* guard a re-entry from a patched superclass).
    private delegate nint HitTestDragTypesImp(nint self, nint cmd, nint point, nint types);
    /// <summary>
    /// Static initializers run in order, so this delegate exists before its pointer is taken below.
    /// The static field keeps it from being collected while native code holds GatedHitTestImp.
    /// </summary>
    private static readonly HitTestDragTypesImp HitTestDragTypes = GatedHitTest;
    private static readonly nint GatedHitTestImp = Marshal.GetFunctionPointerForDelegate(HitTestDragTypes);
    [ThreadStatic] private static nint t_runningSelf;
    [ThreadStatic] private static nint t_runningClass;

    [DllImport(LibObjC)] private static extern nint sel_registerName(string name);
    [DllImport(LibObjC)] private static extern nint objc_getClass(string name);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern void Void_objc_msgSend(nint receiver, nint selector);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend_id(nint receiver, nint selector, nint arg);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend_utf8(
        nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend_nuint(nint receiver, nint selector, nuint arg);

    /// <summary>
    /// Runs the drag-routing neutralization for an Avalonia native handle.
    /// Returns <c>null</c> when the handle is not a WKWebView handle.
    /// </summary>
    public static DragRoutingResult? NeutralizeDragRouting(IPlatformHandle? handle)
    {
        if (handle is not IAppleWKWebViewPlatformHandle appleHandle)
        {
            return null;
        }
        var view = appleHandle.WKWebView;
        return view == nint.Zero ? null : NeutralizeDragRouting(view);
    }

    internal static DragRoutingResult NeutralizeDragRouting(nint view)
    {
        // Install the transparency override BEFORE unregistering the WebView's
        // drag types.
        var override_ = InstallDropTransparencyOverride(view, out var kvoObserved);
        var registered = IntPtr_objc_msgSend(view, SelRegisteredDraggedTypes);
        // The count is taken before unregistering so that the result reports how many types were
        // dropped. A nil array counts as zero.
        var count = registered == nint.Zero ? 0 : (int)IntPtr_objc_msgSend(registered, SelCount);
        if (count > 0)
        {
            Void_objc_msgSend(view, SelUnregisterDraggedTypes);
        }

        var ancestorRegistered = EnsureRegisteredAncestorAcceptsOsDrags(view);

        return new DragRoutingResult(
            Override: override_,
            ViewWasKvoObserved: kvoObserved,
            UnregisteredTypeCount: count,
            AncestorRegisteredNow: ancestorRegistered);
    }

    private static bool EnsureRegisteredAncestorAcceptsOsDrags(nint view)
    {
        // Find the receiver: the nearest ancestor already registered for drags.
        var receiver = view;
        var ancestor = nint.Zero;
        // At most 64 superviews are visited. Reaching the top of the hierarchy or the bound
        // without finding a registered view returns false.
        for (var i = 0; i < 64; i++)
        {
            receiver = IntPtr_objc_msgSend(receiver, SelSuperview);
            if (receiver == nint.Zero)
            {
                return false;
            }
            var types = IntPtr_objc_msgSend(receiver, SelRegisteredDraggedTypes);
            if (types != nint.Zero && (int)IntPtr_objc_msgSend(types, SelCount) > 0)
            {
                // ancestor holds the registered types array, while receiver keeps the view that
                // gets re-registered.
                ancestor = types;
                break;
            }
        }
        if (ancestor == nint.Zero)
        {
            return false;
        }

        var existing = new HashSet<string>(StringComparer.Ordinal);
        var existingCount = (int)IntPtr_objc_msgSend(ancestor, SelCount);
        for (var i = 0; i < existingCount; i++)
        {
            var element = IntPtr_objc_msgSend_nuint(ancestor, SelObjectAtIndex, (nuint)i);
            var ptr = IntPtr_objc_msgSend(element, SelUtf8String);
            var type = Marshal.PtrToStringUTF8(ptr);
            if (type != null)
            {
                existing.Add(type);
            }
        }

        var missing = false;
        foreach (var type in OsDragTypesToEnsure)
        {
            if (!existing.Contains(type))
            {
                missing = true;
                break;
            }
        }
        // Re-registration happens only when a type is missing, so AncestorRegisteredNow is true
        // only when the ancestor's list changed.
        if (!missing)
        {
            return false;
        }

        // The ancestor's existing types are kept and the missing ones are appended. Example: with
        // public.text and public.png registered, the array gets those two plus the five other
        // required types.
        var mutable = IntPtr_objc_msgSend(objc_getClass("NSMutableArray"), SelArray);
        foreach (var type in existing)
        {
            var ns = IntPtr_objc_msgSend_utf8(objc_getClass("NSString"), SelStringWithUtf8, type);
            IntPtr_objc_msgSend_id(mutable, SelAddObject, ns);
        }
        foreach (var type in OsDragTypesToEnsure)
        {
            if (!existing.Contains(type))
            {
                var ns = IntPtr_objc_msgSend_utf8(objc_getClass("NSString"), SelStringWithUtf8, type);
                IntPtr_objc_msgSend_id(mutable, SelAddObject, ns);
            }
        }
        IntPtr_objc_msgSend_id(receiver, SelRegisterForDraggedTypes, mutable);
        return true;
    }

    private static DropOverride InstallDropTransparencyOverride(nint view, out bool kvoObserved)
    {
        // The lock covers the check, the patch and the mark, so concurrent installs on views of
        // one class cannot patch it twice.
        using var _ = Gate.EnterScope();

        if (!MacWebViewClassPatch.TryGetReportedClass(view, out var cls, out kvoObserved))
        {
            // The code cannot safely patch a reported class that does not lie on
            // the isa's superclass chain.
            return DropOverride.ClassUnresolved;
        }

        if (MacWebViewClassPatch.objc_getAssociatedObject(view, DropTransparentMark) != nint.Zero)
        {
            return DropOverride.AlreadyMarked;
        }

        // The lookup includes inherited IMPs. When the class inherits the gated IMP from a patched
        // superclass, only the mark is set, and GatedHitTest still honours it.
        var original = MacWebViewClassPatch.ImplementationOf(cls, SelHitTestDragTypes);
        if (original == nint.Zero)
        {
            return DropOverride.HookMissing;
        }

        // Skip patching when the resolved implementation is already the gated one.
        if (original != GatedHitTestImp)
        {
            PatchClass(cls, original);
        }

        // Any non-zero value marks the view, because both readers only test for non-zero.
        MacWebViewClassPatch.SetAssociatedPointer(view, DropTransparentMark, DropTransparentMark);
        return DropOverride.MarkedNow;
    }

    private static unsafe nint GatedHitTest(nint self, nint cmd, nint point, nint types)
    {
        if (MacWebViewClassPatch.objc_getAssociatedObject(self, DropTransparentMark) != nint.Zero)
        {
            return nint.Zero;
        }
        // The search starts at the isa, so a KVO subclass is included. When an original calls up
        // to an inherited hit-test that is also gated, the same self re-enters. The search then
        // resumes above the class whose original is running, which prevents endless recursion.
        var start = MacWebViewClassPatch.object_getClass(self);
        if (t_runningSelf == self && t_runningClass != nint.Zero)
        {
            start = MacWebViewClassPatch.class_getSuperclass(t_runningClass);
        }
        for (var cls = start; cls != nint.Zero; cls = MacWebViewClassPatch.class_getSuperclass(cls))
        {
            // This skips unpatched classes and any entry that points at the gated IMP itself,
            // since calling it would recurse.
            if (!OriginalByClass.TryGetValue(cls, out var original) || original == GatedHitTestImp)
            {
                continue;
            }
            // The previous pair is restored afterwards, so a nested call on another view leaves
            // the outer state intact.
            var (previousSelf, previousClass) = (t_runningSelf, t_runningClass);
            (t_runningSelf, t_runningClass) = (self, cls);
            try
            {
                return ((delegate* unmanaged<nint, nint, nint, nint, nint>)original)(self, cmd, point, types);
            }
            finally
            {
                (t_runningSelf, t_runningClass) = (previousSelf, previousClass);
            }
        }
        // No patched class with a usable original was found, so no hit is reported.
        return nint.Zero;
    }

    private static void PatchClass(nint cls, nint original)
    {
        // The original is stored before the IMP is swapped, so the gated IMP never runs on cls
        // without an entry.
        OriginalByClass[cls] = original;
        // Adding succeeds only when cls inherits the method, and the stored original is then the
        // inherited IMP. Otherwise the class's own IMP is replaced, and the previous IMP that
        // comes back overwrites the entry.
        if (MacWebViewClassPatch.class_addMethod(cls, SelHitTestDragTypes, GatedHitTestImp, HitTestTypes))
        {
            return;
        }
        var replaced = MacWebViewClassPatch.class_replaceMethod(cls, SelHitTestDragTypes, GatedHitTestImp, HitTestTypes);
        if (replaced != nint.Zero)
        {
            OriginalByClass[cls] = replaced;
        }
    }

    internal enum DropOverride
    {
        MarkedNow,
        AlreadyMarked,
        ClassUnresolved,
        HookMissing,
    }

    internal readonly record struct DragRoutingResult(
        DropOverride Override,
        bool ViewWasKvoObserved,
        int UnregisteredTypeCount,
        bool AncestorRegisteredNow)
    {
        /// <summary>
        /// True only on the first successful install for this view instance.
        /// </summary>
        public bool OverrideInstalledNow => Override == DropOverride.MarkedNow;
    }
}

using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace Zensavex.App.Views;

/// <summary>
/// Ad-hoc Objective-C delegate-class subclass that observes WebKit's
/// <c>webViewWebContentProcessDidTerminate:</c> navigation-delegate callback
/// (<c>WKWebView</c>'s <c>WKNavigationDelegate</c>). Used to detect that
/// WebKit terminated the WebContent process.
///
/// Mirrors the dynamic ObjC subclass pattern of
/// <see cref="MacWebViewDragInterop"/> but parameterised by webview handle so
/// the callback can be unregistered when the control detaches.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWebViewProcessTerminationInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string SubclassPrefix = "ZensavexProcTermHook_";

    /// <summary>
    /// Selectors are resolved once at type initialisation and reused across calls.
    /// </summary>
    private static readonly IntPtr SelNavigationDelegate = sel_registerName("navigationDelegate");
    private static readonly IntPtr SelSetNavigationDelegate = sel_registerName("setNavigationDelegate:");
    private static readonly IntPtr SelWebContentProcessDidTerminate =
        sel_registerName("webViewWebContentProcessDidTerminate:");

    // The Native Handle Checklist says: any C# delegate passed through
    // class_addMethod must live in a static readonly field (or be otherwise
    // rooted), otherwise the marshaller-generated trampoline may be collected
    // while the ObjC dispatch table still points at its function pointer.
    private static readonly ProcessDidTerminateDelegate TerminationImp =
        new ProcessDidTerminateDelegate(OnProcessDidTerminate);

    // original navigationDelegate class -> hook subclass
    private static readonly ConcurrentDictionary<IntPtr, IntPtr> SubclassByOriginal = new();

    // webView -> user callback. Cleared on Unregister.
    private static readonly ConcurrentDictionary<IntPtr, Action> CallbackByWebView = new();

    /// <summary>
    /// Outcome of an install attempt. <c>NoDelegate</c> means the WebView has
    /// no navigation delegate to hook.
    /// </summary>
    internal enum InstallResult
    {
        /// <summary>
        /// The delegate's class was swapped to the hook subclass during this call.
        /// </summary>
        Installed,
        /// <summary>
        /// The delegate already carried a hook subclass; only the callback was updated.
        /// </summary>
        AlreadyInstalled,
        NoDelegate,
    }

    /// <summary>
    /// <c>-webViewWebContentProcessDidTerminate:</c> returns <c>void; (id self,
    /// SEL _cmd, id webView)</c>. The callback is looked up by the
    /// <c>webView</c> argument.
    /// </summary>
    private delegate void ProcessDidTerminateDelegate(IntPtr self, IntPtr cmd, IntPtr webView);

    /// <summary>
    /// Install the termination hook on the navigation delegate of
    /// <paramref name="handle"/>'s WKWebView. Returns null if the handle is not
    /// a WKWebView or carries no view. Throws only when the hook class cannot
    /// be allocated or resolved.
    /// </summary>
    public static (InstallResult Result, IntPtr WebView)? Install(IPlatformHandle handle, Action onTerminated)
    {
        // Handles from other platforms, or Apple handles that are not WKWebView-backed, give null
        // rather than an error.
        if (handle is not IAppleWKWebViewPlatformHandle wk)
            return null;

        var webView = wk.WKWebView;
        if (webView == IntPtr.Zero)
            return null;

        return (Install(webView, onTerminated), webView);
    }

    /// <summary>
    /// Low-level entry for callers that already have the WKWebView pointer.
    /// </summary>
    internal static InstallResult Install(IntPtr webView, Action onTerminated)
    {
        var navDelegate = IntPtr_objc_msgSend(webView, SelNavigationDelegate);
        if (navDelegate == IntPtr.Zero)
            return InstallResult.NoDelegate;

        // The callback is stored before the already-hooked check, so calling Install again on a
        // hooked view still replaces its callback with the newest one.
        CallbackByWebView[webView] = onTerminated;

        var originalClass = object_getClass(navDelegate);
        var currentName = Marshal.PtrToStringAnsi(class_getName(originalClass)) ?? string.Empty;

        // If the navigation delegate is already one of our hook subclasses, the
        // hook stays valid.
        if (currentName.Contains(SubclassPrefix, StringComparison.Ordinal))
            return InstallResult.AlreadyInstalled;

        // One hook subclass per original delegate class, cached for the process lifetime; two
        // webviews whose delegates share a class share one subclass, and the webView argument
        // tells their callbacks apart.
        var hookSubclass = SubclassByOriginal.GetOrAdd(originalClass, cls =>
        {
            var name = SubclassPrefix + currentName;
            // Allocation returns zero when a class with this name already exists in the ObjC
            // runtime, for example after the cache entry was rebuilt for the same name.
            var sub = objc_allocateClassPair(cls, name, IntPtr.Zero);
            if (sub == IntPtr.Zero)
            {
                var existing = objc_getClass(name);
                if (existing == IntPtr.Zero)
                    throw new InvalidOperationException(
                        $"objc class pair '{name}' could not be allocated or resolved.");
                return existing;
            }

            // Void return, (id self, SEL _cmd, id webView): -> "v@:@".
            class_addMethod(sub, SelWebContentProcessDidTerminate,
                Marshal.GetFunctionPointerForDelegate(TerminationImp),
                "v@:@");

            // Methods must be added before registration; once the pair is registered, the class
            // layout is fixed.
            objc_registerClassPair(sub);
            return sub;
        });

        // Only this delegate instance changes class; other instances of the original class keep
        // their behaviour.
        object_setClass(navDelegate, hookSubclass);

        // Re-assign the navigation delegate so WebKit re-resolves its selectors
        // against the updated class.
        Void_objc_msgSend_id(webView, SelSetNavigationDelegate, navDelegate);

        return InstallResult.Installed;
    }

    /// <summary>
    /// Remove the registered callback for <paramref name="webView"/> so a
    /// future WebContent termination no longer reaches it. The ObjC hook
    /// subclass stays installed.
    /// </summary>
    public static void Unregister(IntPtr webView)
    {
        // A missing entry is ignored, so Unregister can be called more than once or for a view
        // that was never hooked.
        _ = CallbackByWebView.TryRemove(webView, out _);
    }

    /// <summary>
    /// Runs on whatever thread WebKit calls the delegate on; the callback is invoked there without
    /// marshalling to the UI thread.
    /// </summary>
    private static void OnProcessDidTerminate(IntPtr self, IntPtr cmd, IntPtr webView)
    {
        try
        {
            // A termination for a view with no registered callback, such as one already
            // unregistered, does nothing.
            if (CallbackByWebView.TryGetValue(webView, out var cb))
                cb();
        }
        catch
        {
            // Swallow — an exception thrown back into WebKit from an ObjC
            // callback would crash the process.
        }
    }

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
    private static extern void Void_objc_msgSend_id(IntPtr receiver, IntPtr selector, IntPtr arg);
}

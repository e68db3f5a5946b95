using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace Zensavex.App.Views;

/// <summary>
/// macOS listener for WebKit's WebContent-process termination.
/// It adds <c>webViewWebContentProcessDidTerminate:</c> to the reported class of the
/// WebView's navigation delegate. It then re-sets the delegate so that WebKit
/// picks up the new method. Each callback goes to the handler registered for
/// the WebView that reported it.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWebViewProcessTerminationInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    private static readonly nint SelNavigationDelegate = sel_registerName("navigationDelegate");
    private static readonly nint SelSetNavigationDelegate = sel_registerName("setNavigationDelegate:");
    private static readonly nint SelWebContentProcessDidTerminate =
        sel_registerName("webViewWebContentProcessDidTerminate:");

    // Associated-object key on the WebView. It holds the delegate that was last
    // re-set.
    private static readonly nint DelegateReassertedMark =
        sel_registerName("_zensavexTerminationListenersInstalled");
    /// <summary>
    /// Matches the v@:@ encoding: it takes self, _cmd and the WebView, and returns void.
    /// </summary>
    private static readonly unsafe nint TerminationImp =
        (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnProcessDidTerminate;

    private static readonly Lock Gate = new();
    /// <summary>
    /// There is one entry per WebView pointer. A later Install replaces the callback, and
    /// Unregister drops it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<nint, Action> CallbackByWebView = new();

    [DllImport(LibObjC)] private static extern nint sel_registerName(string name);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void Void_objc_msgSend_id(nint receiver, nint selector, nint arg);

    /// <summary>
    /// Installs the WebContent-process-termination listener for an Avalonia
    /// native handle. Returns <c>null</c> when the handle is not a WKWebView
    /// handle.
    /// </summary>
    public static (InstallResult Result, nint WebView)? Install(
        IPlatformHandle? handle, Action onTerminated)
    {
        if (handle is not IAppleWKWebViewPlatformHandle appleHandle)
        {
            return null;
        }
        var webView = appleHandle.WKWebView;
        return webView == nint.Zero ? null : (Install(webView, onTerminated), webView);
    }

    internal static InstallResult Install(nint webView, Action onTerminated)
    {
        var delegateObject = IntPtr_objc_msgSend(webView, SelNavigationDelegate);
        if (delegateObject == nint.Zero)
        {
            return InstallResult.NoDelegate;
        }

        // The callback is registered before the class checks, so it stays stored even when the
        // install returns ForeignHandler or DelegateClassUnresolved.
        CallbackByWebView[webView] = onTerminated;

        using var _ = Gate.EnterScope();
        // Patch the delegate's REPORTED class. The install validates that this
        // class lies on the delegate's isa chain and otherwise refuses.
        if (!MacWebViewClassPatch.TryGetReportedClass(delegateObject, out var cls, out var _))
        {
            return InstallResult.DelegateClassUnresolved;
        }

        var methodAdded = false;
        // Inherited IMPs are included, so any other handler on a superclass counts as foreign.
        var current = MacWebViewClassPatch.ImplementationOf(cls, SelWebContentProcessDidTerminate);
        if (current == nint.Zero)
        {
            if (!MacWebViewClassPatch.class_addMethod(
                    cls, SelWebContentProcessDidTerminate, TerminationImp, "v@:@"))
            {
                // A competing addition won the race, and the code must never
                // replace a foreign handler.
                return InstallResult.ForeignHandler;
            }
            // A freshly added method always forces the delegate re-set below, whatever the mark
            // holds.
            methodAdded = true;
        }
        else if (current != TerminationImp)
        {
            return InstallResult.ForeignHandler;
        }

        // If this delegate was already re-set on this WebView, there is nothing
        // more to do.
        if (!methodAdded
            && MacWebViewClassPatch.objc_getAssociatedObject(webView, DelegateReassertedMark) == delegateObject)
        {
            return InstallResult.AlreadyInstalled;
        }

        // Re-set the delegate so that WebKit re-reads which optional delegate
        // methods it implements.
        Void_objc_msgSend_id(webView, SelSetNavigationDelegate, delegateObject);
        // The delegate is stored with assign policy, so it is not retained and is only compared by
        // pointer. If a different delegate is set later, the next Install re-sets it.
        MacWebViewClassPatch.SetAssociatedPointer(
            webView, DelegateReassertedMark, delegateObject);

        return InstallResult.Installed;
    }

    public static void Unregister(nint webView) => CallbackByWebView.TryRemove(webView, out _);

    [UnmanagedCallersOnly]
    private static void OnProcessDidTerminate(nint self, nint cmd, nint webView)
    {
        try
        {
            // Dispatch uses the WebView argument, so one patched delegate class serves every
            // WebView. An unregistered WebView is ignored.
            if (CallbackByWebView.TryGetValue(webView, out var callback))
            {
                callback?.Invoke();
            }
        }
        catch
        {
            // A native callback must never unwind into native frames.
        }
    }

    internal enum InstallResult
    {
        Installed,
        // The method is present, and this delegate was already re-set on the WebView.
        AlreadyInstalled,
        // NavigationDelegate returned nil.
        NoDelegate,
        // A non-Zensavex handler is already installed on the delegate's class.
        ForeignHandler,
        // The reported class does not lie on the delegate's isa chain.
        DelegateClassUnresolved,
    }
}

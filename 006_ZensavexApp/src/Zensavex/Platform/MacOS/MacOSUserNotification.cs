using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.Platform.MacOS;

/// <summary>
/// Notifications through UNUserNotificationCenter, which only works for a process running from an
/// app bundle. The target a notification opens travels in its userInfo; a click is handed back
/// through the delegate set by <see cref="EnsureDelegate"/>.
/// </summary>
[SupportedOSPlatform("macos")]
internal static unsafe class MacOSUserNotification
{
    private const string TargetKindKey = "targetKind";
    private const string TargetPathKey = "targetPath";

    private static Action<string>? _onWorktree;
    private static Action<string, string?>? _onInbox;
    private static nint _delegate;
    private static bool _authorizationRequested;

    /// <summary>True when the executable runs from inside a <c>.app</c> bundle.</summary>
    public static bool IsRunningInAppBundle() =>
        Environment.ProcessPath?.Contains(".app/Contents/MacOS/", StringComparison.Ordinal) == true;

    /// <summary>
    /// Posts a notification. <paramref name="targetKind"/> is <c>worktree</c> (with a path) or
    /// <c>inboxTab</c> (with a tab token, and optionally an entity under <paramref name="entityKey"/>).
    /// False when the notification centre could not be reached.
    /// </summary>
    public static bool TryDeliver(string title, string body, string? targetKind, string? targetPath, string? entityKey, string? entityToken)
    {
        try
        {
            var center = Center();
            if (center == 0)
            {
                return false;
            }
            RequestAuthorizationOnce(center);

            var content = ObjC.Send(ObjC.Send(ObjC.Class("UNMutableNotificationContent"), ObjC.Sel("alloc")), ObjC.Sel("init"));
            ObjC.Send(content, ObjC.Sel("setTitle:"), ObjC.NSString(title));
            ObjC.Send(content, ObjC.Sel("setBody:"), ObjC.NSString(body));

            var info = ObjC.Send(ObjC.Class("NSMutableDictionary"), ObjC.Sel("dictionary"));
            SetEntry(info, TargetKindKey, targetKind);
            SetEntry(info, TargetPathKey, targetPath);
            if (entityKey is not null)
            {
                SetEntry(info, entityKey, entityToken);
            }
            ObjC.Send(content, ObjC.Sel("setUserInfo:"), info);

            var request = ObjC.Send(
                ObjC.Class("UNNotificationRequest"),
                ObjC.Sel("requestWithIdentifier:content:trigger:"),
                ObjC.NSString(Guid.NewGuid().ToString()),
                content,
                0);
            ObjC.Send(center, ObjC.Sel("addNotificationRequest:withCompletionHandler:"), request, 0);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Installs (once) the delegate that routes a clicked notification: a worktree path to
    /// <paramref name="onWorktree"/>, an inbox tab token and entity token to <paramref name="onInbox"/>.
    /// </summary>
    public static void EnsureDelegate(Action<string> onWorktree, Action<string, string?> onInbox)
    {
        _onWorktree = onWorktree;
        _onInbox = onInbox;
        if (_delegate != 0)
        {
            return;
        }
        try
        {
            var center = Center();
            if (center == 0)
            {
                return;
            }
            var cls = ObjC.objc_allocateClassPair(ObjC.Class("NSObject"), "ZensavexNotificationDelegate", 0);
            if (cls != 0)
            {
                delegate* unmanaged<nint, nint, nint, nint, nint, void> didReceive = &DidReceive;
                ObjC.class_addMethod(cls, ObjC.Sel("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"), (nint)didReceive, "v@:@@@?");
                ObjC.objc_registerClassPair(cls);
            }
            else
            {
                cls = ObjC.Class("ZensavexNotificationDelegate");
            }
            _delegate = ObjC.Send(ObjC.Send(cls, ObjC.Sel("alloc")), ObjC.Sel("init"));
            ObjC.Send(center, ObjC.Sel("setDelegate:"), _delegate);
        }
        catch (Exception)
        {
            // Without the delegate a click only brings the app forward.
        }
    }

    [UnmanagedCallersOnly]
    private static void DidReceive(nint self, nint cmd, nint center, nint response, nint completionHandler)
    {
        try
        {
            var notification = ObjC.Send(response, ObjC.Sel("notification"));
            var content = ObjC.Send(ObjC.Send(notification, ObjC.Sel("request")), ObjC.Sel("content"));
            var info = ObjC.Send(content, ObjC.Sel("userInfo"));
            var kind = GetEntry(info, TargetKindKey);
            var path = GetEntry(info, TargetPathKey);
            if (kind == "worktree" && path is not null)
            {
                _onWorktree?.Invoke(path);
            }
            else if (kind == "inboxTab" && path is not null)
            {
                _onInbox?.Invoke(path, GetEntry(info, "inboxItemId"));
            }
        }
        catch (Exception)
        {
            // A click that cannot be routed is dropped.
        }
        finally
        {
            InvokeBlock(completionHandler);
        }
    }

    private static nint Center() =>
        ObjC.Send(ObjC.Class("UNUserNotificationCenter"), ObjC.Sel("currentNotificationCenter"));

    private static void RequestAuthorizationOnce(nint center)
    {
        if (_authorizationRequested)
        {
            return;
        }
        _authorizationRequested = true;
        // Alert, sound and badge.
        const nint options = (1 << 0) | (1 << 1) | (1 << 2);
        ObjC.Send(center, ObjC.Sel("requestAuthorizationWithOptions:completionHandler:"), options, NoOpBlock.Pointer);
    }

    private static void SetEntry(nint dictionary, string key, string? value)
    {
        if (value is not null)
        {
            ObjC.Send(dictionary, ObjC.Sel("setObject:forKey:"), ObjC.NSString(value), ObjC.NSString(key));
        }
    }

    private static string? GetEntry(nint dictionary, string key) =>
        dictionary == 0 ? null : ObjC.ToManaged(ObjC.Send(dictionary, ObjC.Sel("objectForKey:"), ObjC.NSString(key)));

    /// <summary>Calls an Objective-C block that takes no arguments (its invoke pointer sits after isa, flags and reserved).</summary>
    private static void InvokeBlock(nint block)
    {
        if (block == 0)
        {
            return;
        }
        var invoke = (delegate* unmanaged<nint, void>)*(nint*)(block + 16);
        invoke(block);
    }

    /// <summary>A global block that ignores its arguments, for completion handlers that must not be nil.</summary>
    private static class NoOpBlock
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Descriptor
        {
            public nuint Reserved;
            public nuint Size;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Literal
        {
            public nint Isa;
            public int Flags;
            public int Reserved;
            public nint Invoke;
            public nint Descriptor;
        }

        public static readonly nint Pointer = Create();

        [UnmanagedCallersOnly]
        private static void Invoke(nint block, nint arg1, nint arg2)
        {
        }

        private static nint Create()
        {
            var lib = NativeLibrary.Load("/usr/lib/libSystem.dylib");
            var descriptor = (Descriptor*)NativeMemory.Alloc((nuint)sizeof(Descriptor));
            descriptor->Size = (nuint)sizeof(Literal);
            var literal = (Literal*)NativeMemory.Alloc((nuint)sizeof(Literal));
            literal->Isa = NativeLibrary.GetExport(lib, "_NSConcreteGlobalBlock");
            // BLOCK_IS_GLOBAL
            literal->Flags = 1 << 28;
            delegate* unmanaged<nint, nint, nint, void> invoke = &Invoke;
            literal->Invoke = (nint)invoke;
            literal->Descriptor = (nint)descriptor;
            return (nint)literal;
        }
    }
}

using System;
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace Zensavex.App.Views;

/// <summary>
/// Turns off WebView2's AllowExternalDrop on Windows by calling the
/// <c>ICoreWebView2Controller4</c> COM interface through its vtable, using the controller
/// pointer exposed by <see cref="IWindowsWebView2PlatformHandle"/>.
/// </summary>
internal static class WindowsWebViewDragInterop
{
    private static readonly Guid IidCoreWebView2Controller4 =
        new("320613e2-990f-4272-bf90-d243a4ff1b8a");

    internal const int SlotQueryInterface = 0;
    internal const int SlotRelease = 2;
    /// <summary>
    /// Slots 36 and 37 must match the interface's vtable order for the IID above. A wrong slot
    /// calls an unrelated method with mismatched arguments.
    /// </summary>
    internal const int SlotGetAllowExternalDrop = 36;
    internal const int SlotPutAllowExternalDrop = 37;
    internal const int SOk = 0;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate uint ReleaseFn(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetAllowExternalDropFn(IntPtr self, out int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int PutAllowExternalDropFn(IntPtr self, int value);

    /// <summary>
    /// Reads the function pointer at the given vtable slot of a COM object.
    /// </summary>
    private static T VtableCall<T>(IntPtr comObject, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(comObject);
        // Each vtable entry is one pointer wide, so on 64-bit slot 36 sits at byte offset 288.
        var method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    /// <summary>
    /// Disables external drop on the WebView2 controller behind the given handle.
    /// Returns <see langword="null"/> if the platform doesn't expose the controller handle.
    /// </summary>
    internal static bool? DisableExternalDrop(IPlatformHandle handle)
    {
        if (handle is not IWindowsWebView2PlatformHandle windows)
        {
            // A null result means the platform has no controller to change. It is kept separate
            // from false, which means a call on the controller failed.
            return null;
        }

        var controller = windows.CoreWebView2Controller;
        if (controller == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return DisableExternalDrop(controller);
        }
        finally
        {
            // Releases a reference on the controller pointer obtained from the platform handle,
            // even when the inner call throws. This presumes the handle hands out an owned
            // reference; without that, the release would drop one that belongs to the view.
            VtableCall<ReleaseFn>(controller, SlotRelease)(controller);
        }
    }

    /// <summary>
    /// Queries the controller for ICoreWebView2Controller4, reads AllowExternalDrop and
    /// sets it to false if needed, then releases the extra reference.
    /// Returns false if the controller can't be queried or a call fails.
    /// </summary>
    internal static bool DisableExternalDrop(IntPtr controller)
    {
        if (controller == IntPtr.Zero)
        {
            return false;
        }

        var iid = IidCoreWebView2Controller4;
        var query = VtableCall<QueryInterfaceFn>(controller, SlotQueryInterface);
        // A null result pointer is treated as a failure even when the call returns S_OK, so no
        // call is ever made through a zero pointer.
        if (query(controller, ref iid, out var controller4) != SOk ||
            controller4 == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var get = VtableCall<GetAllowExternalDropFn>(controller4, SlotGetAllowExternalDrop);
            if (get(controller4, out var current) != SOk)
            {
                return false;
            }

            // COM BOOL is zero for false, so a setting that is already off counts as success
            // without a write.
            if (current == 0)
            {
                return true;
            }

            var put = VtableCall<PutAllowExternalDropFn>(controller4, SlotPutAllowExternalDrop);
            return put(controller4, 0) == SOk;
        }
        finally
        {
            // The successful QueryInterface added a reference to controller4, so it is released on
            // every path, including the early returns.
            VtableCall<ReleaseFn>(controller4, SlotRelease)(controller4);
        }
    }
}

/*
 * Shows or clears a badge overlay on a window's taskbar button through the shell's ITaskbarList3
 * COM object. The COM object and the badge icon are both created lazily on first need and then
 * reused by every later Apply call. The icon is one red disc built with GDI, whatever the count
 * is; the count only reaches the shell as the overlay's description text.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zensavex.Platform.Windows;

/// <summary>
/// The unread count as an overlay on the app's taskbar button (ITaskbarList3.SetOverlayIcon):
/// a small filled badge, with the count as its accessible description. Null text clears it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsTaskbarBadge
{
    /// <summary>
    /// Created and initialised with HrInit once, on the first Apply call.
    /// </summary>
    private ITaskbarList3? _taskbar;
    /// <summary>
    /// A single HICON shared by every non-null overlay; this class keeps it for the life of the
    /// instance.
    /// </summary>
    private nint _icon;

    /// <summary>
    /// overlayText only decides between showing and clearing; the visible badge never contains it.
    /// Returns true only when SetOverlayIcon gives HRESULT 0, and any exception, including a failed
    /// COM creation, gives false.
    /// </summary>
    public bool Apply(nint hwnd, string? overlayText, string accessibleText)
    {
        try
        {
            if (_taskbar is null)
            {
                var taskbar = (ITaskbarList3)new TaskbarList();
                taskbar.HrInit();
                _taskbar = taskbar;
            }
            if (overlayText is null)
            {
                // Passing icon 0 with a null description removes the overlay.
                return _taskbar.SetOverlayIcon(hwnd, 0, null) == 0;
            }
            if (_icon == 0)
            {
                _icon = CreateBadgeIcon();
            }
            return _taskbar.SetOverlayIcon(hwnd, _icon, accessibleText) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>A 16x16 red disc, drawn into a 32-bit icon.</summary>
    private static unsafe nint CreateBadgeIcon()
    {
        const int size = 16;
        var pixels = new uint[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // With the centre at 7.5, the disc is symmetric across pixels 0 to 15. For example
                // (1,7) gives 42.25+0.25=42.5 and is filled, (0,7) gives 56.5 and is left clear,
                // and the corner (0,0) gives 112.5 and is clear.
                var dx = x - 7.5;
                var dy = y - 7.5;
                pixels[y * size + x] = dx * dx + dy * dy <= 56 ? 0xFFD93025u : 0u;
            }
        }
        fixed (uint* p = pixels)
        {
            // The colour bitmap is built from the pixel array while it is still pinned.
            var color = CreateBitmap(size, size, 1, 32, (nint)p);
            var mask = CreateBitmap(size, size, 1, 1, 0);
            var info = new ICONINFO { fIcon = 1, hbmColor = color, hbmMask = mask };
            var icon = CreateIconIndirect(ref info);
            // CreateIconIndirect copies the bitmaps into the icon, so both can be deleted straight
            // after.
            DeleteObject(color);
            DeleteObject(mask);
            return icon;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public int fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, nint bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref ICONINFO info);

    /// <summary>
    /// The CLSID of the shell's taskbar list; `new TaskbarList()` creates it through COM.
    /// </summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }

    /// <summary>
    /// The members must stay in this exact vtable order, including those never called, or
    /// SetOverlayIcon would reach the wrong slot. Only SetOverlayIcon keeps its HRESULT; the
    /// interop layer turns a failure HRESULT from any other member into an exception.
    /// </summary>
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        // ITaskbarList
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        // ITaskbarList2
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        // ITaskbarList3
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int flags);
        void RegisterTab(nint hwndTab, nint hwndMdi);
        void UnregisterTab(nint hwndTab);
        void SetTabOrder(nint hwndTab, nint hwndInsertBefore);
        void SetTabActive(nint hwndTab, nint hwndMdi, uint reserved);
        void ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarSetImageList(nint hwnd, nint imageList);
        [PreserveSig]
        int SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
    }
}

using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Zensavex.App.Views;

/// <summary>
/// Onboarding step: continue what you're doing, right now.
///
/// The list is one tab-stop radio group: Tab/Shift+Tab enters it at the
/// selected (last project, else first) row and exits the whole list - every
/// arrow inside it is handled HERE rather than by the page shell's
/// granular Tab order, which would otherwise push focus row-by-row through
/// each row's own buttons.
///
/// Space takes the same activation path Enter does - one SELECTION (selects
/// and scrolls the row): Continue/Open from anywhere on the screen, launch or
/// tile-add only when that row is already selected/highlighted.
/// Enter/double-click always launches (selects first when needed).
///
/// Below the list sits the same Stop | Later | Help | Continue end-of-page
/// pattern as the rest of the stepper.
/// </summary>
public partial class OnboardingProjectView : UserControl
{
    /// <summary>
    /// OS reduce-motion preference, read once per process: macOS
    /// accessibilityDisplayShouldReduceMotion, Windows client-area animation
    /// setting. Never throws - an unavailable query reads as motion on.
    /// </summary>
    private static class ReducedMotion
    {
        /// <summary>
        /// Lazy caches the first read for the process lifetime, so a later change to the OS setting
        /// is not picked up until restart.
        /// </summary>
        private static readonly System.Lazy<bool> Value =
            new System.Lazy<bool>(Read);

        public static bool IsOn => Value.Value;

        private static bool Read()
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                    return MacReduceMotion();
                if (OperatingSystem.IsWindows())
                    return !WindowsClientAreaAnimation();
            }
            catch (System.Exception)
            {
                // Best-effort preference: any failure means motion stays on.
            }
            // Reached on any other platform and after any caught failure.
            return false;
        }

        private const string LibObjC = "/usr/lib/libobjc.A.dylib";

        [DllImport(LibObjC, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi)]
        private static extern System.IntPtr GetClass(string className);

        [DllImport(LibObjC, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi)]
        private static extern System.IntPtr RegisterSelector(string selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern System.IntPtr Send(System.IntPtr receiver, System.IntPtr selector);

        private static bool MacReduceMotion()
        {
            var workspaceClass = GetClass("NSWorkspace");
            // A missing class or shared instance reads as motion on rather than throwing.
            if (workspaceClass == System.IntPtr.Zero)
                return false;
            var workspace = Send(workspaceClass, RegisterSelector("sharedWorkspace"));
            if (workspace == System.IntPtr.Zero)
                return false;
            // objc_msgSend returns the BOOL in a full register; only the low byte counts.
            return (Send(workspace, RegisterSelector("accessibilityDisplayShouldReduceMotion")).ToInt64() & 0xFF) != 0;
        }

        /// <summary>
        /// SPI_GETCLIENTAREAANIMATION; the result is written through the ref parameter.
        /// </summary>
        private const uint SpiGetClientAreaAnimation = 0x1042;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

        private static bool WindowsClientAreaAnimation()
        {
            // Starts at 1 so an untouched value still means animations are enabled.
            var enabled = 1;
            // A failed query leaves the result as animation on, so the caller reads motion as not
            // reduced; only a successful read of zero turns reduced motion on.
            return !SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref enabled, 0) || enabled != 0;
        }
    }

    public OnboardingProjectView()
    {
        InitializeComponent();
    }
}

/*
 * Defines the onboarding agents view and the code that builds its agent rows. The constructor
 * loads the view's markup, and the static template methods produce data templates that create a
 * fresh row control for each agent row view model, with all values reaching it through bindings on
 * its data context. A nested static class reads the operating system's reduced-motion preference
 * once: through the Objective-C runtime on macOS, through SystemParametersInfo on Windows, and as
 * false on other platforms or when reading fails.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels.Onboarding;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zensavex.App.Views;

public partial class OnboardingAgentsView : UserControl
{
    public OnboardingAgentsView()
    {
        InitializeComponent();
    }

    // Reads the operating system's reduced-motion preference once and caches it.
    private static class ReducedMotion
    {
        private const string LibObjC = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// Action code for the Windows query that reports whether client-area animations are
        /// enabled.
        /// </summary>
        private const uint SpiGetClientAreaAnimation = 0x1042;

        [DllImport(LibObjC, EntryPoint = "objc_getClass", CharSet = CharSet.Ansi)]
        private static extern nint GetClass(string className);

        [DllImport(LibObjC, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi)]
        private static extern nint RegisterSelector(string selector);

        /// <summary>
        /// Declared with no extra arguments, so it only suits selectors that take none; BOOL
        /// results come back in the low byte of the pointer-sized return.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        private static extern nint Send(nint receiver, nint selector);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

        /// <summary>
        /// Lazy defers the native calls until IsOn is first read and runs Read at most once, so
        /// later changes to the system setting are not picked up.
        /// </summary>
        private static readonly Lazy<bool> Value = new(Read);

        public static bool IsOn => Value.Value;

        private static bool Read()
        {
            // Any exception from the native calls, such as a missing library or entry point, is
            // swallowed, and the preference falls back to false.
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    return MacReduceMotion();
                }

                if (OperatingSystem.IsWindows())
                {
                    // Windows is read through its client-area animation switch, so animations
                    // being off counts as reduced motion being on.
                    return !WindowsClientAreaAnimation();
                }
            }
            catch (Exception)
            {
            }

            // Reached on other platforms and after any exception, leaving motion enabled.
            return false;
        }

        private static bool MacReduceMotion()
        {
            // A zero class handle means the class is not available in this process, so motion is
            // left enabled.
            nint workspaceClass = GetClass("NSWorkspace");
            if (workspaceClass == IntPtr.Zero)
            {
                return false;
            }

            nint workspace = Send(workspaceClass, RegisterSelector("sharedWorkspace"));
            if (workspace == IntPtr.Zero)
            {
                return false;
            }

            // Only the low byte holds the BOOL and the higher bits may be garbage, so a raw return
            // of 0x...01 masks to 1 and yields true.
            return (Send(workspace, RegisterSelector("accessibilityDisplayShouldReduceMotion")).ToInt64() & 0xFF) != 0;
        }

        // Assume animations are on when the setting cannot be read.
        private static bool WindowsClientAreaAnimation()
        {
            int enabled = 1;
            // If the call fails, the first operand is true and animations count as on whatever
            // enabled holds; if it succeeds, enabled being 0 returns false, which Read turns into
            // reduced motion.
            return !SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref enabled, 0) || enabled != 0;
        }
    }

    private static IDataTemplate BuildRowTemplate()
    {
        // Both template arguments are ignored: each row gets new controls, and the item reaches
        // them as the data context.
        return new FuncDataTemplate<OnboardingAgentRowViewModel>(
            (_, _) => BuildRowContent());
    }

    private static IDataTemplate BuildSecondaryRowTemplate()
    {
        return new FuncDataTemplate<OnboardingAgentRowViewModel>(
            (_, _) => BuildSecondaryRowContent());
    }

    // One tile tinted with the agent's brand colour, holding either the agent's
    // own geometry or, when it has none, its Lucide icon.
    private static Control BuildRowContent()
    {
        return new Border
        {
            Classes = { "onboarding-agent-tile" },

            [!Border.BackgroundProperty] = new Binding(nameof(OnboardingAgentRowViewModel.Kind))
            {
                Converter = new BrandBrushConverter(),
                ConverterParameter = "tile"
            },

            Child = new Panel
            {
                Children =
                {
                    new Path
                    {
                        // The path and the Lucide icon overlap at the same size and centre; their
                        // visibility bindings test IndicatorIcon for not null and for null, so
                        // only one of them shows at a time.
                        Width = 14,
                        Height = 14,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,

                        [!Path.DataProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.IndicatorIcon)),

                        [!Path.FillProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.Kind))
                        {
                            Converter = new BrandBrushConverter()
                        },

                        [!Path.IsVisibleProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.IndicatorIcon))
                        {
                            Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull
                        }
                    },

                    new Lucide.Avalonia.LucideIcon
                    {
                        [!Lucide.Avalonia.LucideIcon.KindProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.RevealIcon)),

                        Size = 14,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,

                        [!Lucide.Avalonia.LucideIcon.ForegroundProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.Kind))
                        {
                            Converter = new BrandBrushConverter()
                        },

                        [!Lucide.Avalonia.LucideIcon.IsVisibleProperty] = new Binding(
                            nameof(OnboardingAgentRowViewModel.IndicatorIcon))
                            {
                                Converter = Avalonia.Data.Converters.ObjectConverters.IsNull
                            }
                    }
                }
            }
        };
    }
}

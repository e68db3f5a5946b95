/*
 * Builds the Avalonia controls for the sidebar in code rather than markup. One part is a small
 * layered mark for a workspace entry: a brand shape or a fallback glyph, with a cloud badge and a
 * status badge drawn over it. Every value in the mark comes from bindings on the inherited
 * DataContext, and its styled look is switched through style classes. The other part is a data
 * template for account status items. Both methods are static and keep no state, so each call
 * returns new controls.
 */
namespace Zensavex.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;
using System;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// Builds the mark fresh on each call, so each workspace entry gets its own control tree that
    /// reads the properties of its own DataContext.
    /// </summary>
    private static Control BuildWorkspaceMark()
    {
        // The badge icon is hidden by IsStatusBadgeVisible, and so is the Border that holds it
        // further down. Setting the transform origin to the centre makes any change to the
        // rotation angle turn the icon in place rather than about its top-left corner.
        var statusIcon = new LucideIcon
        {
            [!LucideIcon.KindProperty] = new Binding { Path = "StatusIcon" },
            Size = 9,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!IsVisibleProperty] = new Binding { Path = "IsStatusBadgeVisible" },
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Classes = { "agent-status" }
        };
        // Each call adds or removes one style class as its bound boolean changes. The calls are
        // independent, so if several flags are true at once, all of their classes are applied
        // together.
        statusIcon.BindClass("spinning", new Binding { Path = "IsSpinning" }, null);
        statusIcon.BindClass("paused", new Binding { Path = "IsPaused" }, null);
        statusIcon.BindClass("ready", new Binding { Path = "IsReady" }, null);
        statusIcon.BindClass("waiting", new Binding { Path = "IsWaiting" }, null);
        statusIcon.BindClass("done", new Binding { Path = "IsDone" }, null);
        statusIcon.BindClass("failed", new Binding { Path = "IsFailed" }, null);
        // Starts the rotation at 0 degrees, so the icon is drawn unrotated until something changes
        // Angle.
        statusIcon.RenderTransform = new RotateTransform
        {
            Angle = 0,
        };

        // A Panel draws its children on top of each other in order, so the cloud overlay covers
        // the brand layer and the status overlay covers both.
        return new Panel
        {
            Classes = { "workspace-mark" },
            Children =
            {
                new Panel
                {
                    // The Path and the LucideIcon below use opposite converters on the same Icon
                    // binding. As a result, exactly one of them is visible: the Path when Icon is
                    // non-null, and the fallback glyph when Icon is null.
                    Classes = { "workspace-mark-brand" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new Path
                        {
                            // The fill comes from the Foreground of the nearest Button ancestor,
                            // so the shape follows the button's text colour. If the mark is not
                            // placed inside a Button, that binding has no source.
                            Classes = { "agent-brand" },
                            [!Path.DataProperty] = new Binding { Path = "Icon" },
                            [!Shape.FillProperty] = new Binding
                            {
                                Path = "Foreground",
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Button)
                                }
                            },
                            [!IsVisibleProperty] = new Binding
                            {
                                Path = "Icon",
                                Converter = ObjectConverters.IsNotNull
                            }
                        },

                        new LucideIcon
                        {
                            Classes = { "workspace-mark-glyph" },
                            [!LucideIcon.KindProperty] = new Binding { Path = "FallbackIcon" },
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!IsVisibleProperty] = new Binding
                            {
                                Path = "Icon",
                                Converter = ObjectConverters.IsNull
                            }
                        }
                    }
                },

                new Border
                {
                    Classes = { "cloud-overlay" },
                    [!IsVisibleProperty] = new Binding { Path = "IsCloudBadgeVisible" },
                    Child = new LucideIcon
                    {
                        Kind = LucideIconKind.CloudUpload,
                        Size = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!LucideIcon.ForegroundProperty] = new Binding
                        {
                            Path = "Foreground",
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(Button)
                            }
                        }
                    }
                },

                new Border
                {
                    Classes = { "status-overlay" },
                    [!IsVisibleProperty] = new Binding { Path = "IsStatusBadgeVisible" },
                    Child = statusIcon
                }
            }
        };
    }

    /// <summary>
    /// Each call returns a new template instance, and nothing is cached between calls.
    /// </summary>
    private static IDataTemplate CreateAccountStatusTemplate()
    {
        // The template ignores the item and builds the same control each time. That control gets
        // its values through DataContext bindings, and the template matches only
        // ZensavexAccountStatusViewModel items.
        return new FuncDataTemplate<ZensavexAccountStatusViewModel>((_, _) => BuildAccountStatusItem());
    }
}

/*
 * Defines two static item-panel templates for this view, each producing a vertical StackPanel that
 * differs only in the spacing between items.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Domain.Models;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// The factory runs on every build, so each items control gets its own new panel rather than
    /// one shared instance.
    /// </summary>
    private static readonly ITemplate<Panel?> CompactItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });

    private static readonly ITemplate<Panel?> SpacedItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 12 });
}

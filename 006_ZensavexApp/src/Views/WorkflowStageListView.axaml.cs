using System.Collections;
using Avalonia;
using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Renders the workflow stages as a vertical stack of tiles. Each tile shows an
/// icon tinted through the shared workflow node-brush converter, the stage title,
/// its type line and an optional summary, followed by notes and loop-back targets
/// when present. A "Changed" badge and an accent border mark changed stages.
/// Driven by a bound <see cref="WorkflowStageRowViewModel"/> list.
/// </summary>
public partial class WorkflowStageListView : UserControl
{
    /// <summary>The stage rows rendered in order.</summary>
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<WorkflowStageListView, IEnumerable?>(
            nameof(ItemsSource));

    /// <summary>
    /// Must run InitializeComponent before use: the AXAML template binds its inner ItemsControl to
    /// this control's ItemsSource through $parent, so the tiles only appear once that tree is
    /// loaded.
    /// </summary>
    public WorkflowStageListView()
    {
        InitializeComponent();
    }

    /// <summary>The stage rows rendered in order.</summary>
    public IEnumerable? ItemsSource
    {
        // Null leaves the stack empty; rows are expected to be WorkflowStageRowViewModel, since
        // the template compiles bindings against that type.
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
}

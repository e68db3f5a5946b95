using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// Origin of an in-flight workspace-row drag: the project and the rail
    /// button the press started on. Null when no row drag is in progress.
    /// </summary>
    private ProjectGroupViewModel? _dragProject;
    private Button? _dragButton;

    public Sidebar()
    {
        InitializeComponent();

        // Tunnel routing lets the rail see presses and releases before the row buttons handle
        // them.
        AddHandler(PointerPressedEvent, OnRowPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnRowReleased, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnRowPointerMoved, RoutingStrategies.Tunnel);
        AddHandler(PointerCaptureLostEvent, (_, _) => Reset(), RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Builds one workspace row of the rail: a "rail-item" button that runs the
    /// window's select command for its project and shows the project name as a
    /// tooltip, with a "rail-mark" content control drawn by the
    /// "WorkspaceRowMark" template.
    /// </summary>
    private Button BuildRailItem()
    {
        var button = new Button();
        button.Classes.Add("rail-item");
        // The button's DataContext is its project, so the command is taken from the Sidebar's
        // DataContext, and the project itself becomes the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectProjectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Sidebar),
            },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("Name"));

        var mark = new ContentControl();
        button.Content = mark;
        mark.Classes.Add("rail-mark");
        mark.Bind(ContentControl.ContentProperty, new Binding());
        mark.ContentTemplate = this.FindResource("WorkspaceRowMark") as IDataTemplate;

        return button;
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not MarkCircle mark)
        {
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Already watching (or dragging) a row — a second press elsewhere in
        // the rail is stale drag state to discard, not a new candidate.
        if (_dragButton is not null)
        {
            Reset();
        }

        _dragProject = mark.Project;
        _dragButton = mark;
        // Capture keeps moves and the release coming to the rail after the pointer leaves the row.
        // Losing capture resets the drag.
        e.Pointer.Capture(this);
    }

    private void OnRowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragButton is null || DataContext is not MainWindowViewModel window)
        {
            return;
        }

        var index = DropIndexAt(e.GetPosition(this));
        window.RowDragTarget = index;
        window.RequestAutoScroll(ScrollDirectionAt(e.GetPosition(this)));
    }

    private void OnRowReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragButton is null)
        {
            return;
        }

        try
        {
            if (DataContext is MainWindowViewModel window)
            {
                var index = DropIndexAt(e.GetPosition(this));
                if (window.FinishRowDrag(index))
                {
                    // Handling the release in the tunnel phase keeps it from the button, so a
                    // finished reorder doesn't also run the select command.
                    e.Handled = true;
                }
            }
        }
        finally
        {
            // Drag state is cleared even if FinishRowDrag throws.
            Reset();
        }
    }

    /// <summary>
    /// Rail-local Y -> insertion index into the unpinned range: walk the rail
    /// buttons in order and land on the first one whose vertical midpoint is
    /// at or below the pointer (insert above it).
    /// </summary>
    private int DropIndexAt(Point position)
    {
        // -1 means no drop target: nothing is being dragged, or the dragged project is pinned.
        if (_dragProject is not { IsPinned: false } project || DataContext is not MainWindowViewModel window)
        {
            return -1;
        }

        var index = 0;
        foreach (var group in window.ProjectGroups)
        {
            if (group.IsPinned)
            {
                continue;
            }

            // The dragged row is skipped, so the index counts only the other unpinned rows. With
            // unpinned A, B, C, dragging B, a pointer between A's and C's midpoints gives 1.
            if (group == project)
            {
                continue;
            }

            // Button bounds are read as RailSection-relative and mapped into rail-local Y to match
            // the pointer. A row with no matching button still counts as above the pointer.
            if (RailSection.TransformToVisual(this) is { } xform &&
                this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.DataContext == group) is { } button)
            {
                var center = xform.Transform(new Point(0, button.Bounds.Y + (button.Bounds.Height / 2))).Y;
                if (position.Y < center)
                {
                    break;
                }
            }

            index++;
        }

        return index;
    }

    /// <summary>
    /// Pointer position -> rail auto-scroll direction: -1 near the top edge,
    /// 1 near the bottom edge of the rail viewport, 0 in between.
    /// </summary>
    private int ScrollDirectionAt(Point position)
    {
        // With a 600-high viewport, Y below 24 gives -1 and Y above 576 gives 1.
        const double zone = 24;
        var viewport = RailScrollViewer.Bounds.Height;
        if (position.Y < zone)
        {
            return -1;
        }

        if (position.Y > viewport - zone)
        {
            return 1;
        }

        return 0;
    }

    private void Reset()
    {
        _dragProject = null;
        _dragButton = null;

        if (DataContext is MainWindowViewModel window)
        {
            window.RowDragTarget = -1;
            window.StopAutoScroll();
        }
    }
}

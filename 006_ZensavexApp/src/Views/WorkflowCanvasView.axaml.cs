using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.Controls;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.Views;

/// <summary>
/// The workflow canvas surface: the folded-graph canvas with its edge legend, the control-flow /
/// data-mappings lens toggle and its note, the minimap and the zoom tools.
/// </summary>
public partial class WorkflowCanvasView : WorkflowSurfaceView
{
    /// <summary>The last measured width of the legend in each of its shapes.</summary>
    private readonly double[] _legendWidths = new double[3]; // 0 = flow only, 1 = flow and data mapping, 2 = data mapping only

    /// <summary>The tool last pressed with the pointer, until its click hands focus back.</summary>
    private Button? _pressedTool;

    /// <summary>The gap between the lens segment, the tool cluster and the lens note.</summary>
    public const double LensGap = 8;

    /// <summary>
    /// Matches the 12 margins that the styles in the markup give the tools, lens and overlays.
    /// </summary>
    private const double Inset = 12;

    public WorkflowCanvasView()
    {
        InitializeComponent();

        // The minimap jumps the view and takes focus; mouse clicks have to return it to the
        // canvas, or shortcuts stop working until the author clicks back onto the graph.
        WorkflowMinimap.AddHandler(
            PointerPressedEvent,
            (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                FocusSurface,
                Avalonia.Threading.DispatcherPriority.Input),
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);

        // A tool pressed with the pointer hands focus back to the canvas once clicked; a key
        // press on the tool cancels that, so a keyboard activation leaves focus on the tool.
        foreach (var tool in new Button[]
                 {
                     WorkflowZoomOutButton, WorkflowZoomInButton, WorkflowFitButton,
                     WorkflowControlFlowLens, WorkflowDataMappingsLens,
                 })
        {
            // Tunnel routing with handledEventsToo is needed because the button marks its own
            // pointer press as handled before any bubbling handler would see it.
            tool.AddHandler(
                PointerPressedEvent,
                (_, _) => _pressedTool = tool,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            tool.AddHandler(
                KeyDownEvent,
                (_, _) => _pressedTool = null,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            tool.Click += (_, _) =>
            {
                // A tool pressed with the pointer hands focus back to the surface; a keyboard
                // activation leaves focus where the user put it.
                bool pressed = ReferenceEquals(_pressedTool, tool);
                _pressedTool = null;
                if (pressed)
                {
                    // Posted at Input priority so the focus move runs after the click has
                    // finished, rather than being undone while the button still processes it.
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        FocusSurface,
                        Avalonia.Threading.DispatcherPriority.Input);
                }
            };
        }

        foreach (var control in new Control[] { WorkflowCanvasRoot, WorkflowLensSegment, WorkflowCanvasTools })
        {
            control.SizeChanged += (_, _) => PlaceLens();
        }

        WorkflowCanvasOverlays.SizeChanged += (_, _) => FitLegend();
        WorkflowLegend.SizeChanged += (_, _) => FitLegend();
        // A visibility change of the data row is caught here too, because the legend's size may
        // not change when one shape swaps for another.
        WorkflowLegendDataMapping.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty)
            {
                FitLegend();
            }
        };
    }

    // The legend's width is remembered per shape while it is shown and settled. The flow row,
    // then the whole legend, is hidden once the remembered width no longer fits beside the
    // minimap; a width not yet measured is taken to fit.
    private void FitLegend()
    {
        var dataShown = WorkflowLegendDataMapping.IsVisible;
        // Shape 0 is flow only, 1 flow and data mapping, 2 data mapping only; the flow row hides
        // only while data mappings show, so flow hidden with data hidden never occurs.
        var shape = !dataShown ? 0 : WorkflowLegendFlow.IsVisible ? 1 : 2;
        // Record a width only once both rows have measured in line with their visibility; a row
        // just shown or hidden still carries its old desired width, which would store a wrong
        // figure for this shape.
        if (WorkflowLegend.IsVisible && WorkflowLegend.DesiredSize.Width > 0
            && IsFitted(WorkflowLegendFlow) && IsFitted(WorkflowLegendDataMapping))
        {
            _legendWidths[shape] = WorkflowLegend.DesiredSize.Width;
        }

        var room = WorkflowCanvasOverlays.Bounds.Width - WorkflowMinimap.DesiredSize.Width;
        // Zero marks a shape never measured, which counts as fitting so it can be shown once and
        // measured.
        bool Fits(int shape) => _legendWidths[shape] == 0 || room >= _legendWidths[shape];

        // Without data mappings the flow row always stays; with them, flow drops first, leaving
        // the data-mapping-only shape.
        var flowShown = !dataShown || Fits(1);
        if (WorkflowLegendFlow.IsVisible != flowShown)
        {
            WorkflowLegendFlow.IsVisible = flowShown;
        }

        // The whole legend hides only when even the shape it would now take does not fit beside
        // the minimap.
        var legendShown = Fits(!dataShown ? 0 : flowShown ? 1 : 2);
        if (WorkflowLegend.IsVisible != legendShown)
        {
            WorkflowLegend.IsVisible = legendShown;
        }
    }

    private void PlaceLens()
    {
        var width = WorkflowCanvasRoot.Bounds.Width;
        var segment = WorkflowLensSegment.Bounds.Size;
        var tools = WorkflowCanvasTools.Bounds.Size;
        // Before the first layout pass the sizes are zero, and placing from them would stack the
        // lens for no reason.
        if (width <= 0 || segment.Width <= 0)
        {
            return;
        }

        // Side by side when the lens segment and the tools fit in one row; the segment goes
        // below the tools otherwise. The note sits below both.
        var sideBySide = Inset + segment.Width + LensGap + tools.Width + Inset <= width;
        // For example, a width of 300 with a 200x24 segment and 130x28 tools needs 12 + 200 + 8 +
        // 130 + 12 = 362, so the segment stacks at 12 + 28 + 8 = 48.
        var lensTop = sideBySide ? Inset : Inset + tools.Height + LensGap;
        // In that case the note top is 48 + 24 = 72, and the margin below adds the gap to give 80.
        var noteTop = sideBySide ? Inset + Math.Max(segment.Height, tools.Height) : lensTop + segment.Height;

        SetMargin(WorkflowLensSegment, new Thickness(Inset, lensTop, Inset, 0));
        SetMargin(WorkflowLensNote, new Thickness(Inset, noteTop + LensGap, Inset, 0));
    }

    // Assign only a real change, so the size change it causes does not feed another pass.
    private static void SetMargin(Control control, Thickness margin)
    {
        if (control.Margin != margin)
        {
            control.Margin = margin;
        }
    }

    /// <summary>Whether the control's measured width agrees with its visibility.</summary>
    internal static bool IsFitted(Control control) => control.IsVisible == (control.DesiredSize.Width > 0);

    public override void FocusSurface() => WorkflowCanvas.Focus();
}

/// <summary>
/// Hosts a workflow surface (the editor's canvas, a run's diagram) in the presenters the pages
/// leave for it: the surface view model read from <paramref name="path"/> is shown through its view.
/// </summary>
internal static class WorkflowSurfaceHosting
{
    public static Control For(string path)
    {
        var host = new ContentControl
        {
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        host.DataTemplates.Add(new Avalonia.Controls.Templates.FuncDataTemplate<Zensavex.App.ViewModels.WorkflowCanvasViewModel>(
            (_, _) => new WorkflowCanvasView()));
        host.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding(path));
        return host;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.Controls;

/// <summary>A short line in the colour (and, for data links, the dots) of one kind of edge, for the canvas legend.</summary>
public sealed class WorkflowEdgeSwatch : Control
{
    public static readonly StyledProperty<WorkflowSceneEdgeKind> KindProperty =
        AvaloniaProperty.Register<WorkflowEdgeSwatch, WorkflowSceneEdgeKind>(nameof(Kind));

    public static readonly StyledProperty<bool> IsDataLinkProperty =
        AvaloniaProperty.Register<WorkflowEdgeSwatch, bool>(nameof(IsDataLink));

    static WorkflowEdgeSwatch() => AffectsRender<WorkflowEdgeSwatch>(KindProperty, IsDataLinkProperty);

    public WorkflowEdgeSwatch()
    {
        Width = 18;
        Height = 10;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
    }

    public WorkflowSceneEdgeKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool IsDataLink
    {
        get => GetValue(IsDataLinkProperty);
        set => SetValue(IsDataLinkProperty, value);
    }

    /// <summary>The colour the canvas draws an edge of this kind in.</summary>
    internal static IBrush BrushFor(WorkflowSceneEdgeKind kind, bool dataLink) => dataLink
        ? new SolidColorBrush(Color.FromRgb(0x9B, 0x7B, 0xE0))
        : kind switch
        {
            WorkflowSceneEdgeKind.Back => new SolidColorBrush(Color.FromRgb(0xD9, 0xA4, 0x41)),
            WorkflowSceneEdgeKind.Failure => new SolidColorBrush(Color.FromRgb(0xE0, 0x5D, 0x5D)),
            _ => new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA3)),
        };

    public override void Render(DrawingContext context)
    {
        var pen = new Pen(BrushFor(Kind, IsDataLink), 2, IsDataLink ? new DashStyle(new double[] { 1, 2 }, 0) : null);
        var y = Bounds.Height / 2;
        context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
    }
}

using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.Controls;

/// <summary>
/// The workflow graph, drawn from its <see cref="WorkflowCanvasViewModel"/> (the DataContext): each
/// scene node a rounded rectangle at its laid-out bounds, each scene edge a line through its
/// segment points, both through the view model's viewport. Clicks select nodes, the wheel zooms.
/// </summary>
public sealed class WorkflowCanvas : Control
{
    private WorkflowCanvasViewModel? _model;

    public WorkflowCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_model is not null)
            _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as WorkflowCanvasViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            _model.SetViewportSize(Bounds.Width, Bounds.Height);
        }
        InvalidateVisual();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        _model?.SetViewportSize(e.NewSize.Width, e.NewSize.Height);
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_model is not { } model)
            return;
        var view = model.Viewport;
        Point At(WorkflowPoint world)
        {
            var p = view.ToScreen(world);
            return new Point(p.X, p.Y);
        }

        var scene = model.Scene;
        foreach (var edge in scene.Edges)
        {
            var pen = new Pen(WorkflowEdgeSwatch.BrushFor(edge.Kind, false), model.IsSelected(edge.Edge) ? 2.5 : 1.5);
            var from = At(edge.Start);
            foreach (var segment in edge.Segments)
            {
                var to = At(segment.To);
                context.DrawLine(pen, from, to);
                from = to;
            }
            context.DrawLine(pen, from, At(edge.End));
        }

        var selected = model.SelectedNodeIds;
        var typeface = new Typeface(FontFamily.Default);
        foreach (var node in scene.Nodes)
        {
            var topLeft = At(new WorkflowPoint(node.Bounds.X, node.Bounds.Y));
            var rect = new Rect(topLeft, new Size(node.Bounds.Width * view.Zoom, node.Bounds.Height * view.Zoom));
            var isSelected = selected.Contains(node.Id);
            var fill = new SolidColorBrush(model.IsNodeDimmed(node.Id) ? Color.FromArgb(0x60, 0x2A, 0x2D, 0x34) : Color.FromRgb(0x2A, 0x2D, 0x34));
            var border = new Pen(isSelected ? new SolidColorBrush(Color.FromRgb(0x5B, 0x8D, 0xEF)) : new SolidColorBrush(Color.FromRgb(0x4A, 0x4F, 0x5A)), isSelected ? 2 : 1);
            context.DrawRectangle(fill, border, rect, 6 * view.Zoom, 6 * view.Zoom);
            var text = new FormattedText(node.Node.Name ?? node.Id, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, Math.Max(6, 12 * view.Zoom), Brushes.WhiteSmoke)
            {
                MaxTextWidth = Math.Max(1, rect.Width - 12 * view.Zoom),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            context.DrawText(text, new Point(rect.X + 8 * view.Zoom, rect.Y + (rect.Height - text.Height) / 2));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (_model is not { } model)
            return;
        var p = e.GetPosition(this);
        var world = model.Viewport.ToWorld(new WorkflowPoint(p.X, p.Y));
        foreach (var node in model.Scene.Nodes)
        {
            var b = node.Bounds;
            if (world.X >= b.X && world.X <= b.Right && world.Y >= b.Y && world.Y <= b.Bottom)
            {
                model.Click(WorkflowHit.ForNode(node.Id), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                e.Handled = true;
                return;
            }
        }
        model.ClearSelection();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_model is not { } model)
            return;
        var p = e.GetPosition(this);
        model.ZoomAtCursor(new WorkflowPoint(p.X, p.Y), e.Delta.Y);
        e.Handled = true;
    }
}

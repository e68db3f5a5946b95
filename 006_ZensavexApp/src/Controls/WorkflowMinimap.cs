using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.Controls;

/// <summary>
/// A scaled render of the scene's node rectangles, with the visible part of the canvas outlined;
/// a click centres the canvas on that point.
/// </summary>
public sealed class WorkflowMinimap : Control
{
    private const double MapWidth = 160;
    private const double MapHeight = 100;
    private WorkflowCanvasViewModel? _model;

    public WorkflowMinimap()
    {
        Width = MapWidth;
        Height = MapHeight;
        // The visible part of the canvas is often larger than the scene: its outline stays inside the map.
        ClipToBounds = true;
        Focusable = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_model is not null)
            _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as WorkflowCanvasViewModel;
        if (_model is not null)
            _model.PropertyChanged += OnModelChanged;
        InvalidateVisual();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    /// <summary>The scale and offset that fit the scene bounds into the map.</summary>
    private (double Scale, double X, double Y) Fit(WorkflowRect content)
    {
        var scale = Math.Min((Bounds.Width - 8) / Math.Max(1, content.Width), (Bounds.Height - 8) / Math.Max(1, content.Height));
        return (scale, 4 - content.X * scale, 4 - content.Y * scale);
    }

    public override void Render(DrawingContext context)
    {
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x20, 0x25)), new Pen(Brushes.DimGray, 1), new Rect(Bounds.Size), 6, 6);
        if (_model is not { } model || model.Scene.Nodes.IsEmpty)
            return;
        var (scale, ox, oy) = Fit(model.Scene.Bounds);
        var fill = new SolidColorBrush(Color.FromRgb(0x7A, 0x82, 0x90));
        foreach (var node in model.Scene.Nodes)
        {
            var b = node.Bounds;
            context.FillRectangle(fill, new Rect(b.X * scale + ox, b.Y * scale + oy, Math.Max(1, b.Width * scale), Math.Max(1, b.Height * scale)));
        }

        var view = model.Viewport;
        var topLeft = view.ToWorld(new WorkflowPoint(0, 0));
        var bottomRight = view.ToWorld(new WorkflowPoint(model.ViewWidth, model.ViewHeight));
        context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x5B, 0x8D, 0xEF)), 1),
            new Rect(new Point(topLeft.X * scale + ox, topLeft.Y * scale + oy), new Point(bottomRight.X * scale + ox, bottomRight.Y * scale + oy)));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_model is not { } model || model.Scene.Nodes.IsEmpty)
            return;
        var (scale, ox, oy) = Fit(model.Scene.Bounds);
        var p = e.GetPosition(this);
        model.CentreOn(new WorkflowPoint((p.X - ox) / scale, (p.Y - oy) / scale));
    }
}

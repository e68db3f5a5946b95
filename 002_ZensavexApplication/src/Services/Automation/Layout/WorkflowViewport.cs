using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// The visible window over the infinite canvas: a zoom factor and a pan offset in screen pixels. Pure value
/// maths, kept here so it is testable without the rendering layer.
/// Screen = World × Zoom + Offset.
/// </summary>
public readonly record struct WorkflowViewport(double Zoom, double OffsetX, double OffsetY) {
    /// <summary>The floor, so a view never collapses to nothing.</summary>
    public const double MinZoom = 0.10;
    /// <summary>The ceiling, so a view never balloons into a single abstract node.</summary>
    public const double MaxZoom = 1.6;
    /// <summary>How far <see cref="Fit"/> may zoom in; small diagrams are easier to read moderately than stretched.</summary>
    public const double FitMaxZoom = 1.0;
    /// <summary>The wheel step: a notch is a small fraction.</summary>
    public const double WheelFactor = 1.08;
    /// <summary>The zoom-in control's step.</summary>
    public const double StepIn = 1.18;
    /// <summary>The zoom-out control's step.</summary>
    public const double StepOut = 0.85;
    /// <summary>Canvas padding around a fitted content rect, in screen pixels (horizontal).</summary>
    public const double FitPaddingX = 40d;
    /// <summary>Canvas padding around a fitted content rect, in screen pixels (vertical).</summary>
    public const double FitPaddingY = 30d;
    /// <summary>The dense default view, at 86 % zoom.</summary>
    public static WorkflowViewport Default { get; } = new(0.86, 24, 30);

    /// <summary>World coordinates to a screen (viewport-local, Y-down) point.</summary>
    public WorkflowPoint ToScreen(WorkflowPoint world) => new(world.X * Zoom + OffsetX, world.Y * Zoom + OffsetY);
    /// <summary>A screen (viewport-local, Y-down) point to world coordinates.</summary>
    public WorkflowPoint ToWorld(WorkflowPoint screen) => new((screen.X - OffsetX) / Zoom, (screen.Y - OffsetY) / Zoom);

    /// <summary>
    /// Zooms by <paramref name="factor"/> keeping the world point under the screen point fixed — the anchor holds
    /// still while everything else scales, which is how wheel-zoom "stays where the pointer is". The result is
    /// clamped to [<see cref="MinZoom"/>, <see cref="MaxZoom"/>].
    /// </summary>
    public WorkflowViewport ZoomAt(WorkflowPoint screenAnchor, double factor) {
        // Written as !(factor > 0) so that NaN is rejected along with zero and negative values.
        if (!(factor > 0) || double.IsInfinity(factor))
            throw new ArgumentOutOfRangeException(nameof(factor), factor, "A zoom factor is a positive number.");

        // Once the clamp hits a limit, a further zoom returns the same viewport unchanged, so the
        // offset does not drift.
        var zoom = Math.Clamp(Zoom * factor, MinZoom, MaxZoom);
        if (zoom == Zoom)
            return this;

        var world = ToWorld(screenAnchor);
        // This solves Screen = World × Zoom + Offset for the offset, with the anchor held fixed.
        // For example, at zoom 1 and offset 0, anchor (100,100) with factor 2 gives an offset of
        // (-100,-100).
        return new WorkflowViewport(zoom, screenAnchor.X - world.X * zoom, screenAnchor.Y - world.Y * zoom);
    }

    /// <summary>Pans by a screen delta (drag-to-pan).</summary>
    public WorkflowViewport PanBy(double dx, double dy) => this with { OffsetX = OffsetX + dx, OffsetY = OffsetY + dy };

    /// <summary>
    /// Fits a world rect into a screen area of the given size with padding, so the whole graph is in frame.
    /// Zoom never exceeds 100 %.
    /// </summary>
    public static WorkflowViewport Fit(WorkflowRect content, double width, double height) {
        // An empty rect or a non-positive or NaN area gives the default view and never divides by
        // zero.
        if (content.IsEmpty || !(width > 0) || !(height > 0))
            return Default;

        var framed = content.Inflate(FitPaddingX, FitPaddingY, FitPaddingX, FitPaddingY);
        // For example, content (0,0,920,540) in a 1000×600 area pads to (-40,-30,1000,600). That
        // gives zoom 1, and the centre (460,270) maps to an offset of (40,30).
        var fitted = Math.Clamp(Math.Min(width / framed.Width, height / framed.Height), MinZoom, FitMaxZoom);
        var centre = framed.Centre;
        return new WorkflowViewport(fitted, width / 2 - centre.X * fitted, height / 2 - centre.Y * fitted);
    }

    /// <summary>Centres a world point in a screen area.</summary>
    public WorkflowViewport CentreOn(WorkflowPoint world, double width, double height)
        => this with { OffsetX = width / 2 - world.X * Zoom, OffsetY = height / 2 - world.Y * Zoom };

    /// <summary>
    /// Pans just enough that a world rect is on screen with <paramref name="margin"/> pixels of clearance; a
    /// rect larger than the view is centred instead.
    /// </summary>
    public WorkflowViewport Reveal(WorkflowRect world, double width, double height, double margin) {
        // A zero or NaN area cannot hold a rect, so the view is returned unchanged.
        if (!(width > 0) || !(height > 0))
            return this;

        // Both calculations work in screen pixels, and a shift in screen pixels is exactly what
        // PanBy takes.
        var shiftX = Shift(world.X * Zoom + OffsetX, world.Width * Zoom, width, margin);
        var shiftY = Shift(world.Y * Zoom + OffsetY, world.Height * Zoom, height, margin);
        return shiftX != 0 || shiftY != 0 ? PanBy(shiftX, shiftY) : this;
    }

    /// <summary>The world rect visible through a screen area of the given size (the culling window).</summary>
    public WorkflowRect Visible(double width, double height) => new(-OffsetX / Zoom, -OffsetY / Zoom, width / Zoom, height / Zoom);

    /// <summary>
    /// The shift bringing [<paramref name="start"/>, +<paramref name="size"/>] into [<paramref name="margin"/>,
    /// <paramref name="view"/> − <paramref name="margin"/>]; a rect larger than the view centres instead.
    /// </summary>
    private static double Shift(double start, double size, double view, double margin) {
        var near = start - margin; var far = start + size + margin;
        // If the rect plus both margins is larger than the view, it cannot fit, so it is centred
        // instead.
        if (far - near > view)
            return view / 2 - (start + size / 2);
        // The near edge is checked first. For example, start 10, margin 20 and size 50 in a 400
        // view give near = -10, so the shift is 10.
        if (near < 0) return -near;
        if (far > view) return view - far;
        return 0;
    }
}

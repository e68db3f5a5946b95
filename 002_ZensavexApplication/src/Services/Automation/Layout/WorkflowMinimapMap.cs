using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Layout;

/// <summary>
/// The bird's-eye map of a scene: the world recentered and uniformly scaled to fit a panel. The
/// two directions are an exact round trip. Canvas-agnostic: aside from the immutable
/// <see cref="WorkflowRect"/>/<see cref="WorkflowPoint"/> DTOs, no UI framework types.
/// </summary>
public sealed record WorkflowMinimapMap(WorkflowRect World, double Width, double Height, double Scale, WorkflowPoint Origin)
{
    /// <summary>
    /// Fits a non-empty, finite <paramref name="world"/> into a panel of <paramref name="width"/> by at most
    /// <paramref name="maxHeight"/>, keeping <paramref name="inset"/> clear on each side. The map is as
    /// tall as the aspect ratio makes it, capped at the available height. The inset is subtracted before
    /// the scales are compared. Returns <see langword="null"/> for an empty, non-finite, or degenerate
    /// request.
    /// </summary>
    public static WorkflowMinimapMap? Fit(WorkflowRect world, double width, double maxHeight, double inset)
    {
        if (world.IsEmpty || !IsFinite(world) || !double.IsFinite(width) || !double.IsFinite(maxHeight)
            || !double.IsFinite(inset) || inset < 0)
            return null;

        // Example: width 200, maxHeight 150, inset 10 give an inner area of 180 by 130.
        var innerWidth = width - 2 * inset;
        var innerHeight = maxHeight - 2 * inset;
        // The negated comparisons also reject NaN, so a NaN panel size returns null.
        if (!(innerWidth > 0) || !(innerHeight > 0)) return null;

        // A zero-extent axis imposes no limit on the scale; the other axis sets it. When no axis gives a
        // finite scale, there is no map.
        var height = world.Width > 0 ? Math.Min(innerHeight, world.Height * innerWidth / world.Width) : innerHeight;
        var widthScale = world.Width > 0 ? innerWidth / world.Width : double.PositiveInfinity;
        var heightScale = world.Height > 0 && height > 0 ? height / world.Height : double.PositiveInfinity;
        var scale = Math.Min(widthScale, heightScale);
        // This rejects a world of zero width and zero height, where both scales stay infinite.
        if (!double.IsFinite(scale) || !(scale > 0)) return null;

        // Only the height shrinks to fit the content. The map keeps the full panel width, and the
        // width is centered through the origin.
        var totalHeight = height + 2 * inset;
        // Centering takes up whatever slack the chosen scale leaves on either axis. Example: a
        // world 400 by 100 in 180 by 130 gives height 45 and scale 0.45. The origin is then (10,
        // 10), so there is no slack.
        var origin = new WorkflowPoint(inset + (innerWidth - world.Width * scale) / 2,
            inset + (height - world.Height * scale) / 2);

        return new WorkflowMinimapMap(world, width, totalHeight, scale, origin);
    }

    /// <summary>
    /// The scene's map, or <see langword="null"/> when there is nothing to project or there is no room.
    /// </summary>
    public static WorkflowMinimapMap? For(WorkflowScene scene, double width, double maxHeight, double inset)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.Nodes.IsEmpty) return null;

        // A margin around the scene's bounds keeps nodes clear of the map's edges.
        return Fit(scene.Bounds.Inflate(40, 30, 40, 30), width, maxHeight, inset);
    }

    /// <summary>World → panel, opaque coordinates.</summary>
    public WorkflowPoint ToMap(WorkflowPoint world) =>
        new((world.X - World.X) * Scale + Origin.X, (world.Y - World.Y) * Scale + Origin.Y);

    /// <summary>Panel → world — exact inverse of <see cref="ToMap(WorkflowPoint)"/> for any point the
    /// map produced.</summary>
    public WorkflowPoint ToWorld(WorkflowPoint map) =>
        new((map.X - Origin.X) / Scale + World.X, (map.Y - Origin.Y) / Scale + World.Y);

    /// <summary>
    /// The world <see cref="WorkflowRect"/> placed in map coordinates — one rect at one scale.
    /// </summary>
    public WorkflowRect ToMap(WorkflowRect world)
    {
        // The size is scaled without an offset. Only the corner goes through the translation.
        var topLeft = ToMap(new WorkflowPoint(world.X, world.Y));
        return new WorkflowRect(topLeft.X, topLeft.Y, world.Width * Scale, world.Height * Scale);
    }

    /// <summary>
    /// The visible world rect projected onto the map.
    /// </summary>
    public WorkflowRect ViewportOnMap(WorkflowViewport viewport, double viewWidth, double viewHeight) =>
        ToMap(viewport.Visible(Math.Max(0, viewWidth), Math.Max(0, viewHeight)));

    /// <summary>
    /// NaN or infinite coordinates would produce an infinite or NaN scale or origin. The map would
    /// then be unusable for the round trip.
    /// </summary>
    private static bool IsFinite(WorkflowRect r) =>
        double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height);

}

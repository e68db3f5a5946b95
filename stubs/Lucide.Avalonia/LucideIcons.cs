// Stand-in for Lucide.Avalonia's LucideIcons image set (the package is not served here): the two 16-pixel
// images Zensavex uses, drawn as the stand-in's plain glyph.
using Avalonia;
using Avalonia.Media;

namespace Lucide.Avalonia;

public static class LucideIcons
{
    public static IImage Copy16 { get; } = Create(LucideIconKind.Copy, 16);

    public static IImage ChevronDown16 { get; } = Create(LucideIconKind.ChevronDown, 16);

    private static IImage Create(LucideIconKind kind, double size)
    {
        var bounds = new Rect(0, 0, size, size);
        var scale = size / 24d;
        var geometry = new RectangleGeometry(bounds.Deflate(3 * scale), 4 * scale, 4 * scale);
        return new DrawingImage(new GeometryDrawing
        {
            Geometry = geometry,
            Pen = new Pen(Brushes.Gray, 2 * scale),
        });
    }
}

using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Services;

/// <summary>
/// The marks an agent harness (claude, codex, opencode, antigravity...) is drawn with, written from
/// its callers: the brand mark beside a source or workspace, and the glyph drawn where no brand mark
/// is. The first commit carries no brand path data for the harnesses, so their brand mark is a blank
/// placeholder (null) and every harness shows the agent glyph.
/// </summary>
public static class HarnessIcons
{
    /// <summary>The harness's brand mark; null (nothing drawn) where none is known.</summary>
    public static Geometry? BrandFor(string? harnessKind) => null;

    /// <summary>The glyph drawn for the harness where no brand mark is.</summary>
    public static LucideIconKind GlyphFor(string? harnessKind) => LucideIconKind.Bot;

    /// <summary>The glyph a workspace row draws for the agent that set its status.</summary>
    public static LucideIconKind WorkspaceGlyphFor(string? harnessKind) => GlyphFor(harnessKind);
}

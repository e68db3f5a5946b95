using Avalonia.Media;

using Zensavex.Application.Dto.Automation;

using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One workflow-trigger service as the canvas shows it: its wire key, display
/// name, and either a Lucide symbol or a glyph fallback, with its colours.
/// </summary>
/// <param name="Key">The wire key of the trigger service.</param>
/// <param name="Label">Display name.</param>
/// <param name="Glyph">Fallback symbol used only when <paramref name="Icon"/> is null; may be empty.</param>
/// <param name="Icon">Lucide symbol on the canvas; null uses <paramref name="Glyph"/>.</param>
/// <param name="Token">Semantic colour token; null means no token.</param>
/// <param name="Literal">Literal colour for the canvas tile; null falls back to <paramref name="Token"/>.</param>
public sealed record WorkflowTriggerService(string Key, string Label, string Glyph, LucideIconKind? Icon, string? Token, Color? Literal)
{
    /// <summary>True when there is no Lucide symbol and a non-empty glyph fallback.</summary>
    public bool HasGlyph => Icon is null && Glyph.Length > 0;

    /// <summary>The Lucide symbol, or the webhook symbol when none is set.</summary>
    public LucideIconKind IconKind => Icon ?? LucideIconKind.Webhook;
}

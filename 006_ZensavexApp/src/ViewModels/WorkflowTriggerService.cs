using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One kind of event a workflow can listen for, rendered as the service's mark: a Lucide icon, a text
/// glyph, or a literal brand mark that carries its own hex.
/// </summary>
public sealed record WorkflowTriggerService(
    string Key,
    string Label,
    string Glyph,
    LucideIconKind? Icon,
    string Token,
    Avalonia.Media.Color? Literal)
{
    /// <summary>
    /// True when the mark draws as its text glyph — a service with a vector icon draws that instead.
    /// </summary>
    public bool HasIcon => Icon is not null;

    public bool HasGlyph => Icon is null && Glyph.Length > 0;

    /// <summary>
    /// Services without a vector icon still yield a fixed fallback kind, so bindings to IconKind
    /// never receive null.
    /// </summary>
    public LucideIconKind IconKind => Icon ?? (LucideIconKind)1712;
}

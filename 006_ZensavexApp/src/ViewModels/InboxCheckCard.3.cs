namespace Zensavex.App.ViewModels;

/// <summary>
/// Card view-model for the "Inbox check" panel: a compact, already-
/// captured item (a clipped article, note, or bookmark) shown with its
/// name, excerpt and source link.
///
/// <see cref="NavTone"/> is kept as the per-card content variation.
///
/// Deliberately read-only: the record carries no commands.
/// </summary>
public sealed record InboxCheckCard(
    string Name,
    NavTone Tone,
    Lucide.Avalonia.LucideIconKind Icon,
    string Url,
    string Excerpt)
{
    /// <summary>
    /// Any non-empty Url counts as present, even whitespace only.
    /// </summary>
    public bool HasUrl => !string.IsNullOrEmpty(Url);

    /// <summary>
    /// Unlike HasUrl, a whitespace-only excerpt counts as absent, so an excerpt of only spaces or
    /// newlines shows no excerpt.
    /// </summary>
    public bool HasExcerpt => !string.IsNullOrWhiteSpace(Excerpt);
}

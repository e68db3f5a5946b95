using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>An inbox check item, shown as a chip on the Files inbox surface.</summary>
public sealed record InboxCheckCard(string Name, NavTone Tone, LucideIconKind Icon, string Url, string Excerpt)
{
    /// <summary>True when the item has a URL.</summary>
    public bool HasUrl => !string.IsNullOrEmpty(Url);

    /// <summary>True when the item has a non-blank excerpt.</summary>
    public bool HasExcerpt => !string.IsNullOrWhiteSpace(Excerpt);
}

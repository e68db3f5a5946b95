/*
 * One check card, with generated observable properties for tone, icon, name, URL and excerpt, and
 * two flags for whether the excerpt and URL have text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

public partial class InboxCheckCard : ObservableObject
{
    [ObservableProperty]
    private NavTone tone = NavTone.Cyan;
    [ObservableProperty] private LucideIconKind icon = LucideIconKind.Link2;
    [ObservableProperty] private string? name;
    [ObservableProperty] private string? url;
    [ObservableProperty] private string? excerpt;

    /// <summary>
    /// Null and empty strings count the same here, so neither shows as present.
    /// </summary>
    public bool HasExcerpt => !string.IsNullOrEmpty(Excerpt);
    public bool HasUrl => !string.IsNullOrEmpty(Url);
}

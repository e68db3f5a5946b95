namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// One entry in the settings navigation: a section to open, what it is called, and how it announces.
/// </summary>
/// <remarks>
/// A row says both when it needs you and what the needing is about, so the warning carries its
/// object and not only a red dot.
/// </remarks>
public sealed partial class SettingsNavRow : ObservableObject
{
    public SettingsNavRow(SettingsPane pane, string label)
    {
        Pane = pane;
        Label = label;
    }

    public SettingsPane Pane { get; }

    public string Label { get; }

    /// <summary>
    /// AttentionTitle and AttentionDetail raise no dependents, as AccessibleName reads neither of
    /// them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAttention), nameof(AccessibleName))]
    private bool needsAttention;

    [ObservableProperty]
    private string? attentionTitle;

    [ObservableProperty]
    private string? attentionDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private string? statusAccessibleName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private string? attentionAccessibleName;

    /// <summary>
    /// Searching hides the attention dot and swaps the reading for the result count, so every
    /// dependent property is notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAttention), nameof(ShowSearchCount), nameof(IsDimmed), nameof(AccessibleName))]
    private bool isSearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSearchCount), nameof(IsDimmed), nameof(SearchCountName), nameof(AccessibleName))]
    private int searchCount;

    /// <summary>True when the row needs attention and no search is running.</summary>
    public bool ShowAttention => NeedsAttention && !IsSearching;

    /// <summary>True when the search of every pane has found something this row's pane holds.</summary>
    public bool ShowSearchCount => IsSearching && SearchCount > 0;

    /// <summary>True when the search has found nothing of this pane's, so the row steps back.</summary>
    public bool IsDimmed => IsSearching && SearchCount == 0;

    /// <summary>How the result count reads, singular where it is one.</summary>
    public string SearchCountName => SearchCount == 1 ? "1 result" : $"{SearchCount} results";

    /// <summary>
    /// What reading the whole row means.
    /// </summary>
    /// <remarks>
    /// A search count takes the reading over while it shows; otherwise the attention reading, when
    /// the row shows attention and has one; otherwise the status reading, or the label.
    /// </remarks>
    public string AccessibleName
    {
        get
        {
            if (ShowSearchCount)
            {
                // For example, "Git, 3 results" or "Agents, 1 result".
                return $"{Label}, {SearchCountName}";
            }

            // A row showing attention with no attention reading falls back to its status reading
            // rather than going silent.
            if (ShowAttention && AttentionAccessibleName is { } attention)
            {
                return attention;
            }

            return StatusAccessibleName ?? Label;
        }
    }

    /// <summary>
    /// Sets whether the row needs attention, and what it shows and reads about it.
    /// </summary>
    internal void ShowAttentionOf(bool needsYou, string? title, string? detail, string? accessibleName)
    {
        // NeedsAttention is set last so that anything reacting to it sees the new title, detail
        // and reading already in place.
        AttentionTitle = title;
        AttentionDetail = detail;
        AttentionAccessibleName = accessibleName;
        NeedsAttention = needsYou;
    }
}

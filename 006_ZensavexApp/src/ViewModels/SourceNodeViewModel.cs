using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Base for the nodes of the sidebar's source tree. What differs per kind
/// stays on the subclass.
/// </summary>
public abstract partial class SourceNodeViewModel : ViewModelBase
{
    /// <summary>
    /// This display name is also the default SortKey for the tie-break.
    /// </summary>
    [ObservableProperty]
    private string displayName = string.Empty;

    /// <summary>Sidebar selection state.</summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// When the node last had something happen, for ordering the sidebar by
    /// recency. <c>null</c> means that activity is unknown.
    /// </summary>
    public abstract DateTime? LastActivity { get; }

    /// <summary>
    /// Key the tree tie-breaks on after <see cref="LastActivity"/> — the
    /// display name unless a subclass says otherwise.
    /// </summary>
    public virtual string SortKey => DisplayName;
}

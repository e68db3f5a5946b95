using System.Collections.ObjectModel;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

// One collapsible group header above repository rows. An empty key is shown as "Other".
public partial class RepositoryOrgGroupViewModel : ViewModelBase
{
    /// <summary>
    /// An empty key marks the ungrouped bucket; IsUngrouped and the "Other" header both rely on
    /// this exact value.
    /// </summary>
    public const string UngroupedKey = "";

    public string Key { get; }
    public string Header { get; }

    public ObservableCollection<RepositoryNodeViewModel> Repositories { get; } = new();

    public ObservableCollection<FolderNodeViewModel> Folders { get; } = new();

    // Child rows rendered under the group header.
    public ObservableCollection<SourceNodeViewModel> Rows { get; } = new();

    [ObservableProperty]
    private bool showHeader = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCount))]
    private bool isExpanded = true;

    public bool IsUngrouped => Key.Length == 0;

    /// <summary>
    /// The count is shown only while collapsed, and never when it is zero.
    /// </summary>
    public bool ShowCount => !IsExpanded && WorkspaceCount > 0;

    // Workspace total shown while the group is collapsed.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCount))]
    private int workspaceCount;

    [ObservableProperty]
    private Thickness headerMargin;

    public LucideIconKind ExpanderGlyph => IsExpanded
        ? LucideIconKind.ChevronDown
        : LucideIconKind.ChevronRight;

    /// <summary>
    /// ExpanderGlyph is computed from IsExpanded, so it must be raised on every toggle.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpanderGlyph));

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    // Diff the given rows into Rows by reference identity so stable nodes keep
    // tree selection, focus, and element identity across rescans.
    public void SyncRows(IEnumerable<SourceNodeViewModel> sources)
    {
        // Sorting by SortKey case-insensitively gives an order that does not shift between
        // refreshes, so rows only move when their keys change.
        var desired = sources
            .OrderBy(r => r.SortKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The identity selector with ReferenceEqualityComparer makes a node count as the same row
        // only when it is the same instance; a new instance with equal values replaces the old
        // row.
        NodeReconciler.ReconcileByKey(
            Rows,
            desired,
            r => r,
            ReferenceEqualityComparer.Instance);
    }

    public RepositoryOrgGroupViewModel(string key)
    {
        Key = key;
        Header = key.Length == 0 ? "Other" : key;
    }
}

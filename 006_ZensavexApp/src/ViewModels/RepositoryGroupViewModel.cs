/*
 * Backs a collapsible group of repositories and folders, exposing expansion and header state for
 * binding. SyncOrgGroups splits the repositories by OriginGroup into sub-group containers that it
 * caches in a case-insensitive dictionary, so each container instance is reused across calls.
 * After rebuilding and ordering the containers, it refreshes each container's header visibility,
 * workspace count and margin. It then raises Count and ShowCount changes, since both are computed
 * and the collections alone do not notify them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

public partial class RepositoryGroupViewModel(
    string header,
    ObservableCollection<RepositoryNodeViewModel> repositories,
    ObservableCollection<FolderNodeViewModel> folders) : ViewModelBase
{
    [ObservableProperty]
    private bool isVisible = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCount))]
    private bool isExpanded = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCount))]
    private bool showHeader;

    public string Header { get; } = header;

    public ObservableCollection<RepositoryNodeViewModel> Repositories { get; } = repositories;

    public ObservableCollection<FolderNodeViewModel> Folders { get; } = folders;

    public ObservableCollection<RepositoryOrgGroupViewModel> OrgGroups { get; } = [];

    /// <summary>
    /// Keyed ignoring case, so "Acme" and "acme" share one container. Entries are only ever added,
    /// so a group that disappears keeps its container for reuse if it returns.
    /// </summary>
    private readonly Dictionary<string, RepositoryOrgGroupViewModel> _orgGroupsByKey = new(StringComparer.OrdinalIgnoreCase);

    public int Count => Repositories.Count + Folders.Count;

    /// <summary>
    /// Example: with ShowHeader true, IsExpanded false, 2 repositories and 1 folder, Count is 3 and
    /// the badge shows.
    /// </summary>
    public bool ShowCount => ShowHeader && !IsExpanded && Count > 0;

    public LucideIconKind ExpanderGlyph =>
        IsExpanded
            ? LucideIconKind.ChevronDown
            : LucideIconKind.ChevronRight;

    /// <summary>
    /// ExpanderGlyph is computed, so it needs its own change notification whenever IsExpanded
    /// flips.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpanderGlyph));

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    public RepositoryGroupViewModel(string header, ObservableCollection<RepositoryNodeViewModel> repositories)
        : this(header, repositories, new ObservableCollection<FolderNodeViewModel>())
    {
    }

    /// <summary>
    /// Rebuilds the cached <see cref="OrgGroups"/> from the current
    /// Repositories collection. Group containers are preserved across
    /// calls via <see cref="NodeReconciler"/> and a stable-key dictionary.
    /// </summary>
    public void SyncOrgGroups()
    {
        // Repos without an origin group land under the empty key.
        var snapshot = Repositories
            .GroupBy(r => r.OriginGroup ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => (key: g.Key, repos: g.ToList()))
            .ToList();

        // Folders only live in the empty-key group, so make sure it
        // exists whenever there are folders.
        if (Folders.Count > 0 && !snapshot.Any(b => b.key.Length == 0))
        {
            snapshot.Add((key: "", repos: []));
        }

        // Named groups sort alphabetically ignoring case, and the unnamed bucket goes after them;
        // keys "beta", "", "Alpha" become Alpha, beta, "".
        snapshot = snapshot
            .OrderBy(b => b.key.Length == 0 ? 1 : 0)   // empty last
            .ThenBy(b => b.key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var orderedContainers = new List<RepositoryOrgGroupViewModel>(snapshot.Count);
        foreach (var bucket in snapshot)
        {
            if (!_orgGroupsByKey.TryGetValue(bucket.key, out var container))
            {
                container = new RepositoryOrgGroupViewModel(bucket.key);
                _orgGroupsByKey[bucket.key] = container;
            }
            NodeReconciler.ReconcileById(
                container.Repositories, bucket.repos, r => r.Id);
            // Only the empty-key group holds folders.
            NodeReconciler.ReconcileById(
                container.Folders,
                bucket.key.Length == 0 ? Folders.ToList() : new List<FolderNodeViewModel>(),
                f => f.Id);
            // Group rows are repos then folders.
            container.SyncRows(container.Repositories.Cast<SourceNodeViewModel>().Concat(container.Folders));
            orderedContainers.Add(container);
        }

        // Brings OrgGroups in line with the ordered list by matching containers on key, instead of
        // replacing the collection.
        NodeReconciler.ReconcileByKey(
            OrgGroups, orderedContainers, c => c.Key, StringComparer.OrdinalIgnoreCase);

        // A single group hides its header.
        var multipleVisible = orderedContainers.Count > 1;
        for (var i = 0; i < orderedContainers.Count; i++)
        {
            var c = orderedContainers[i];
            c.ShowHeader = multipleVisible;
            // Example: two repositories with 1 and 2 agent workspaces plus a folder with 3
            // sessions give 6.
            c.WorkspaceCount =
                c.Repositories.Sum(r => r.AgentWorkspaces.Count) +
                c.Folders.Sum(f => f.Sessions.Count);
            // Add a light gap between adjacent group headers. Skip the first.
            c.HeaderMargin = new global::Avalonia.Thickness(
                0, i == 0 ? 0 : 6, 0, 0);
        }

        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(ShowCount));
    }

}

using System.Collections.ObjectModel;
using Zensavex.Application.Dto;
using Zensavex.Domain;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

// A registered repository row. Maps from Zensavex.Application.Dto.RepositoryListItem.
public partial class RepositoryNodeViewModel : SourceNodeViewModel
{
    public Guid Id { get; }

    [ObservableProperty]
    private string? defaultBranch;

    // Drives the StatusBadge text.
    [ObservableProperty]
    private Zensavex.Domain.Enums.RepositoryStatus status;

    // Drives the ProviderBadge text.
    [ObservableProperty]
    private Zensavex.Domain.Enums.ProviderHint providerHint;

    // Count of worktrees under this repo, surfaced through WorktreeCountLabel.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorktreeCountLabel))]
    private int worktreeCount;

    [ObservableProperty]
    private bool isBare;

    // Cached repository-level visibility; drives the visibility glyph and tooltip.
    [ObservableProperty]
    private RepositoryVisibility visibility;

    [ObservableProperty]
    private string? originGroup;

    // When the repository was first registered.
    [ObservableProperty]
    private DateTime addedAt;

    // Web view URL and the provider that hosts the repo (if known). Both may be null; the
    // view then hides the "Open in <Provider>" entry rather than guessing.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWebUrl))]
    [NotifyPropertyChangedFor(nameof(OpenInProviderTooltip))]
    private string? webUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProviderDisplayName))]
    [NotifyPropertyChangedFor(nameof(OpenInProviderLabel))]
    [NotifyPropertyChangedFor(nameof(OpenInProviderTooltip))]
    private ProviderKind? webProvider;

    // Child worktree nodes of this repository.
    public ObservableCollection<WorktreeNodeViewModel> Worktrees { get; } = new();

    // The subset of Worktrees that are agent workspaces, kept in sync by SyncAgentWorkspaces.
    public ObservableCollection<WorktreeNodeViewModel> AgentWorkspaces { get; } = new();

    // Display-only label, e.g. "3 worktrees".
    public string WorktreeCountLabel => WorktreeCount == 1
        ? "1 worktree"
        : $"{WorktreeCount} worktrees";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenFolderTooltip))]
    private string canonicalPath = string.Empty;

    // Latest agent activity across the agent workspaces on this node, or the persisted
    // value when that one is newer.
    public DateTime? LastAgentActivityAt
    {
        get
        {
            // Max over the workspaces' LastActivityAt; if every workspace has null activity this
            // also yields null, so the persisted value is used.
            var childActivity = AgentWorkspaces.Count == 0 ? (DateTime?)null : AgentWorkspaces.Max(w => w.LastActivityAt);
            if (childActivity is null)
                return PersistedLastAgentActivityAt;
            if (PersistedLastAgentActivityAt is not { } persisted)
                return childActivity;

            // With both present the later one wins, e.g. child 10:05 against persisted 10:00 gives
            // 10:05.
            return childActivity.Value > persisted ? childActivity.Value : persisted;
        }
    }

    public DateTime? PersistedLastAgentActivityAt { get; private set; }

    public override DateTime? LastActivity => LastAgentActivityAt;

    // Keeps the persisted activity even if a child workspace is removed later.
    public void BumpPersistedAgentActivity(DateTime timestamp)
    {
        // Repository.Supersedes decides whether the new timestamp replaces the stored one, so an
        // older or equal value passed in by a refresh does not move it backwards.
        if (Repository.Supersedes(PersistedLastAgentActivityAt, timestamp))
            PersistedLastAgentActivityAt = timestamp;
    }

    public void Apply(RepositoryListItem item)
    {
        DisplayName = item.DisplayName;
        CanonicalPath = item.CanonicalPath;
        DefaultBranch = item.DefaultBranch;
        Status = item.Status;
        ProviderHint = item.ProviderHint;
        WorktreeCount = item.WorktreeCount;
        IsBare = item.IsBare;
        Visibility = item.Visibility;
        OriginGroup = item.OriginGroup;
        AddedAt = item.AddedAt;
        WebUrl = item.WebUrl;
        WebProvider = item.WebProvider;
        // A null activity on the item leaves the persisted value untouched rather than clearing
        // it.
        if (item.LastAgentActivityAt is { } childActivity)
            BumpPersistedAgentActivity(childActivity);

        // These badge and glyph properties are computed from Status, ProviderHint and Visibility,
        // whose fields carry no NotifyPropertyChangedFor, so they are raised by hand after every
        // Apply.
        OnPropertyChanged(nameof(StatusBadge));
        OnPropertyChanged(nameof(ProviderBadge));
        OnPropertyChanged(nameof(HasVisibilityGlyph));
        OnPropertyChanged(nameof(VisibilityGlyph));
        OnPropertyChanged(nameof(VisibilityTooltip));
    }

    // Sync AgentWorkspaces from the children already materialized on this node.
    public void SyncAgentWorkspaces()
    {
        var desired = Worktrees.Where(w => w.IsAgentWorkspace).ToList();
        // Reconciling by Id keeps existing workspace instances in AgentWorkspaces instead of
        // rebuilding the collection; call this after Worktrees changes, since nothing here
        // observes it.
        NodeReconciler.ReconcileById(
            AgentWorkspaces,
            desired,
            w => w.Id);
    }

    /// <summary>
    /// Id is fixed at construction; later Apply calls never change it, so an item for a different
    /// repository would still keep this Id.
    /// </summary>
    public RepositoryNodeViewModel(RepositoryListItem item)
    {
        Id = item.Id;
        Apply(item);
    }

    /// <summary>
    /// Provider hints without a short code give an empty badge.
    /// </summary>
    public string ProviderBadge => ProviderHint switch
    {
        Zensavex.Domain.Enums.ProviderHint.GitHub => "gh",
        Zensavex.Domain.Enums.ProviderHint.GitLab => "gl",
        Zensavex.Domain.Enums.ProviderHint.AzureDevOps => "ado",
        _ => string.Empty,
    };

    // Empty for clean rows.
    public string StatusBadge => Status switch
    {
        Zensavex.Domain.Enums.RepositoryStatus.Active => string.Empty,
        Zensavex.Domain.Enums.RepositoryStatus.Missing => "missing",
        Zensavex.Domain.Enums.RepositoryStatus.Moved => "moved",
        Zensavex.Domain.Enums.RepositoryStatus.Disabled => "disabled",
        _ => Status.ToString().ToLowerInvariant(),
    };

    // The glyph stays hidden while the visibility is unknown.
    public bool HasVisibilityGlyph => Visibility != RepositoryVisibility.Unknown;

    /// <summary>
    /// Unknown visibility falls through to Globe, but HasVisibilityGlyph hides the glyph in that
    /// case.
    /// </summary>
    public LucideIconKind VisibilityGlyph => Visibility switch
    {
        Zensavex.Domain.Enums.RepositoryVisibility.Private => LucideIconKind.Lock,
        Zensavex.Domain.Enums.RepositoryVisibility.Public => LucideIconKind.Globe,
        Zensavex.Domain.Enums.RepositoryVisibility.Internal => LucideIconKind.Building2,
        _ => LucideIconKind.Globe,
    };

    /// <summary>
    /// Empty for unknown visibility, matching the hidden glyph.
    /// </summary>
    public string VisibilityTooltip => Visibility switch
    {
        Zensavex.Domain.Enums.RepositoryVisibility.Private => "Private repository",
        Zensavex.Domain.Enums.RepositoryVisibility.Public => "Public repository",
        Zensavex.Domain.Enums.RepositoryVisibility.Internal => "Internal repository",
        _ => string.Empty,
    };

    /// <summary>
    /// Whitespace-only URLs count as absent.
    /// </summary>
    public bool HasWebUrl => !string.IsNullOrWhiteSpace(WebUrl);

    // Null when the provider kind is unknown; the view then hides the menu item.
    public string? ProviderDisplayName => WebProvider is { } kind ? InboxRowFactory.ProviderLabel(kind) : null;

    // "Open in <Provider>" — falls back to "Open in browser" when the provider is unknown.
    public string OpenInProviderLabel
    {
        get
        {
            var p = ProviderDisplayName;
            return p is null ? "Open in browser" : $"Open in {p}";
        }
    }

    // "Open folder\n<path>" — tooltip for the folder-open button.
    public string OpenFolderTooltip => $"Open folder\n{CanonicalPath}";

    // "<Label>\n<URL>" — tooltip for the open-in-provider button.
    public string OpenInProviderTooltip => $"{OpenInProviderLabel}\n{WebUrl}";
}

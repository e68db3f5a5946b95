/*
 * Represents one worktree row in the workspace list. The constructor fills it from a
 * WorktreeListItem, and Apply refreshes it. Derived strings such as the display name, tooltip,
 * accessible name, badges and inbox context are recomputed on each read from the observable
 * fields, so their change notifications are raised by attributes or by hand. When the row belongs
 * to a folder session, it borrows that session's name and status row and listens to the session's
 * PropertyChanged to pass on renames. Review results reach the base counting logic through
 * ApplyReview.
 */
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class WorktreeNodeViewModel : WorkspaceRowViewModel
{
    public Guid Id { get; }
    public Guid RepositoryId { get; }

    /// <summary>
    /// Reduces the review to its file count plus the base-resolved flag, uncommitted count and head
    /// SHA, then hands these with the ticket and time to the base ApplyReviewCountCore and returns
    /// its result.
    /// </summary>
    internal bool ApplyReview(WorkspaceReview review, long ticket, DateTime nowUtc)
        => ApplyReviewCountCore(review.Files.Count, new ReviewPrFacts(review.BaseResolved, review.UncommittedCount, review.HeadSha), ticket, nowUtc);

    public override bool IsCloudWorkspace => !string.IsNullOrEmpty(CloudSessionId);

    /// <summary>
    /// Trailing separators are trimmed first, so a path ending in "\wt\" yields "wt" rather than an
    /// empty file name; the branch name wins whenever it is non-null.
    /// </summary>
    public string DisplayName => BranchName ?? System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));

    public bool IsFolderSessionMember => OwningFolderSession is not null;
    /// <summary>
    /// Status shown for this row comes from the owning folder session when there is one, otherwise
    /// from the row itself.
    /// </summary>
    public WorkspaceRowViewModel StatusRow => OwningFolderSession ?? (WorkspaceRowViewModel)this;
    public string? FolderSessionMarkerText
        => OwningFolderSession is { } session
            ? session.Folder is { } folder
                ? $"part of folder session {session.DisplayName} in {folder.DisplayName}"
                : $"part of folder session {session.DisplayName}"
            : null;

    /// <summary>
    /// A session rename changes three strings on this row that embed the session name. A change to
    /// the session's accessible name only affects this row's accessible name, which is built on it.
    /// </summary>
    private void OnOwningFolderSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FolderSessionNodeViewModel.DisplayName))
        {
            OnPropertyChanged(nameof(WorkspaceDisplayName));
            OnPropertyChanged(nameof(FolderSessionMarkerText));
            OnPropertyChanged(nameof(WorkspaceAccessibleName));
        }
        else if (e.PropertyName is nameof(FolderSessionNodeViewModel.WorkspaceAccessibleName))
            OnPropertyChanged(nameof(WorkspaceAccessibleName));
    }

    /// <summary>
    /// Moves the subscription from the old session to the new one, so only the current owner's
    /// changes are forwarded and a detached session stops notifying this row.
    /// </summary>
    partial void OnOwningFolderSessionChanged(FolderSessionNodeViewModel? oldValue, FolderSessionNodeViewModel? newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnOwningFolderSessionPropertyChanged;
        if (newValue is not null) newValue.PropertyChanged += OnOwningFolderSessionPropertyChanged;
    }

    /// <summary>
    /// Agent workspaces pass null for the folder name, so the resolver cannot fall back to the
    /// directory name for them.
    /// </summary>
    public override string WorkspaceDisplayName => OwningFolderSession?.DisplayName
        ?? AgentWorkspaceNames.Resolve(SourceIssueTitle, AgentTitle, BranchName, PromptTitle, IsAgentWorkspace ? null : FolderName);

    private string FolderName => System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));

    public override string WorkspaceTooltip
    {
        get
        {
            var lines = new List<string>(3);
            var cloudHarness = IsCloudWorkspace ? HarnessDisplayName + " · Cloud" : HarnessDisplayName;
            // The first line uses the detailed status if there is one. Otherwise it uses harness
            // plus agent status, and otherwise the bare harness label, but only when a harness is
            // known or the workspace is cloud. The issue label is added only for a non-blank
            // title, and the path is always last.
            var detailed = DetailedStatusLine(cloudHarness);
            if (detailed is not null) lines.Add(detailed);
            else if (HasAgentStatus) lines.Add(cloudHarness + " · " + AgentStatusText);
            else if (HarnessKind is not null || IsCloudWorkspace) lines.Add(cloudHarness);
            if (!string.IsNullOrWhiteSpace(SourceIssueTitle))
                lines.Add(Domain.ValueObjects.SourceIssueRef.FormatLabel(SourceIssueNumber, SourceIssueTitle));
            lines.Add(Path);
            return string.Join("\n", lines);
        }
    }

    public override string WorkspaceAccessibleName => OwningFolderSession is { } session
        ? session.WorkspaceAccessibleName + ", " + FolderSessionMarkerText
        : base.WorkspaceAccessibleName;

    /// <summary>
    /// Agent workspaces whose branch has no meaningful tail show the resolved workspace name. Other
    /// rows show the branch name, or DisplayName when the branch is null.
    /// </summary>
    public override string InboxContext
        => IsAgentWorkspace && AgentWorkspaceNames.MeaningfulBranchTail(BranchName) is null ? WorkspaceDisplayName : BranchName ?? DisplayName;

    public string Badges
    {
        get
        {
            var parts = new List<string>(3);
            if (IsPrimary) parts.Add("primary");
            if (IsLocked) parts.Add("locked");
            if (IsPrunable) parts.Add("prunable");

            // For example, a primary, locked worktree gives "[primary, locked]", and one with no
            // flags gives an empty string.
            return parts.Count == 0 ? string.Empty : "[" + string.Join(", ", parts) + "]";
        }
    }

    [ObservableProperty] private string? branchName;
    [ObservableProperty] private string? headSha;
    [ObservableProperty] private bool isPrimary;
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private string? lockReason;
    [ObservableProperty] private bool isPrunable;
    [ObservableProperty] private string? prunableReason;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(InboxContext))] private bool isAgentWorkspace;
    [ObservableProperty] private bool isDesignatedMainCheckout;
    [ObservableProperty] private int? sourceIssueNumber;
    [ObservableProperty] private string? sourceIssueTitle;
    [ObservableProperty] private string? sourceIssueUrl;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(InboxContext), nameof(WorkspaceAccessibleName))] private string? agentTitle;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(InboxContext), nameof(WorkspaceAccessibleName))] private string? promptTitle;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCloudWorkspace), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))] private string? cloudSessionId;
    [ObservableProperty] private string? cloudSessionUrl;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsFolderSessionMember), nameof(StatusRow), nameof(FolderSessionMarkerText), nameof(WorkspaceDisplayName), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))] private FolderSessionNodeViewModel? owningFolderSession;
    [ObservableProperty] private bool isHiddenFolderSessionMember;

    public WorktreeNodeViewModel(WorktreeListItem item)
    {
        Id = item.Id;
        RepositoryId = item.RepositoryId;
        Apply(item);
    }

    public void Apply(WorktreeListItem item)
    {
        Path = item.Path;
        BranchName = item.BranchName;
        // Unwraps the head SHA value object through its explicit string conversion and keeps null
        // when absent.
        HeadSha = item.HeadSha is { } sha ? (string)sha : null;
        IsPrimary = item.IsPrimary;
        IsLocked = item.IsLocked;
        LockReason = item.LockReason;
        IsPrunable = item.IsPrunable;
        PrunableReason = item.PrunableReason;
        LastActivityAt = item.LastActivityAt;
        IsAgentWorkspace = item.IsAgentWorkspace;
        IsDesignatedMainCheckout = item.IsDesignatedMainCheckout;
        SourceIssueNumber = item.SourceIssueNumber;
        SourceIssueTitle = item.SourceIssueTitle;
        SourceIssueUrl = item.SourceIssueUrl;
        PromptTitle = item.PromptTitle;
        // AgentTitle, HarnessKind and the cloud session are overwritten only by non-empty incoming
        // values, so a refresh that lacks them keeps the earlier ones. The cloud URL changes only
        // together with the session ID.
        if (item.AgentTitle is { Length: > 0 }) AgentTitle = item.AgentTitle;
        if (item.HarnessKind is { Length: > 0 }) HarnessKind = item.HarnessKind;
        if (item.CloudSessionId is { Length: > 0 })
        {
            CloudSessionId = item.CloudSessionId;
            CloudSessionUrl = item.CloudSessionUrl;
        }
        // These computed properties have no attribute linking them to Path or to the badge flags,
        // so they are raised here after every field is set.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(WorkspaceDisplayName));
        OnPropertyChanged(nameof(InboxContext));
        OnPropertyChanged(nameof(WorkspaceTooltip));
        OnPropertyChanged(nameof(WorkspaceAccessibleName));
        OnPropertyChanged(nameof(Badges));
    }
}

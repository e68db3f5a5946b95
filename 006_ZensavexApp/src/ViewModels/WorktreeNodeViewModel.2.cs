using Zensavex.Application.Dto;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class WorktreeNodeViewModel : WorkspaceRowViewModel
{
    /// <summary>
    /// Identity is fixed at construction; Apply never changes Id or RepositoryId, so a refetch for
    /// another worktree must build a new view model.
    /// </summary>
    public Guid Id { get; }
    public Guid RepositoryId { get; }

    [ObservableProperty] private string? branchName;
    [ObservableProperty] private string? headSha;
    [ObservableProperty] private bool isPrimary;
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private string? lockReason;
    [ObservableProperty] private bool isPrunable;
    [ObservableProperty] private string? prunableReason;
    [ObservableProperty] private bool isAgentWorkspace;
    [ObservableProperty] private bool isDesignatedMainCheckout;
    [ObservableProperty] private int? sourceIssueNumber;
    [ObservableProperty] private string? sourceIssueTitle;
    [ObservableProperty] private string? sourceIssueUrl;

    /// <summary>
    /// Changing the session id flips the cloud mark, so the tooltip and accessible name that read
    /// it are raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCloudWorkspace), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))]
    private string? cloudSessionId;

    [ObservableProperty] private string? cloudSessionUrl;

    /// <summary>
    /// Joining or leaving a folder session changes the label, marker, tooltip, accessible name and
    /// which row reports status, so all are raised together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFolderSessionMember), nameof(StatusRow),
                          nameof(FolderSessionMarkerText), nameof(WorkspaceDisplayName),
                          nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))]
    private FolderSessionNodeViewModel? owningFolderSession;

    /// <summary>A cloud session is a detached HEAD worktree Zensavex wraps around a session
    /// id (§5.3/§10.3) — distinguished from a teleported branch by that id, not the path.</summary>
    public override bool IsCloudWorkspace => !string.IsNullOrEmpty(CloudSessionId);

    /// <summary>
    /// Falls back to the folder's last segment; trailing separators are trimmed first, since
    /// GetFileName of "C:\repos\feature\" would return an empty string.
    /// </summary>
    public string DisplayName => BranchName ?? System.IO.Path.GetFileName(Path.TrimEnd(
        System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));

    /// <summary>
    /// Applies one review fetch — its file count and the workspace branch's pull-request
    /// facts — tagged with the fetch's ticket.
    /// </summary>
    internal bool ApplyReview(WorkspaceReview review, long ticket, DateTime nowUtc)
        => ApplyReviewCountCore(
            review.Files.Count,
            new ReviewPrFacts(review.BaseResolved, review.UncommittedCount, review.HeadSha),
            ticket, nowUtc);

    public bool IsFolderSessionMember => OwningFolderSession is not null;

    /// <summary>
    /// A member row reports status through its folder session; a standalone worktree reports its
    /// own.
    /// </summary>
    public WorkspaceRowViewModel StatusRow => OwningFolderSession ?? this;

    public string? FolderSessionMarkerText => OwningFolderSession is { } session
        ? $"part of folder session {session.DisplayName}" + (session.Folder is { } folder ? $" in {folder.DisplayName}" : "")
        : null;

    /// <summary>
    /// Moves the PropertyChanged subscription from the old session to the new one, so a detached
    /// session no longer drives this row's labels.
    /// </summary>
    partial void OnOwningFolderSessionChanged(
        FolderSessionNodeViewModel? oldValue,
        FolderSessionNodeViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnOwningFolderSessionPropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnOwningFolderSessionPropertyChanged;
        }
    }

    private void OnOwningFolderSessionPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // The session's DisplayName feeds this row's label, marker text and accessible name,
            // so a rename must refresh all three.
            case nameof(DisplayName):
                OnPropertyChanged(nameof(WorkspaceDisplayName));
                OnPropertyChanged(nameof(FolderSessionMarkerText));
                OnPropertyChanged(nameof(WorkspaceAccessibleName));
                break;
            case nameof(WorkspaceAccessibleName):
                OnPropertyChanged(nameof(WorkspaceAccessibleName));
                break;
        }
    }

    public override string WorkspaceDisplayName
    {
        get
        {
            if (OwningFolderSession is { } session)
            {
                return session.DisplayName;
            }

            // The linked issue's title is the most useful thing a row can call itself;
            // the raw branch name — issue number and slug included — folds into the tooltip.
            if (!string.IsNullOrWhiteSpace(SourceIssueTitle))
            {
                return SourceIssueTitle!;
            }

            // Prettify an agent's auto branch name for the label only: drop a kind
            // prefix (`zensavex/*`), or a single-segment namespace (`user/name`), so the
            // descriptive slug reads on its own. The real branch name — shown in the
            // tooltip and used for everything else — is left untouched.
            var raw = DisplayName;
            // Only the last segment is kept, e.g. "zensavex/fix-login" shows "fix-login"; a trailing
            // slash (as in "name/") leaves the raw name, so the label is never empty.
            var slash = raw.LastIndexOf('/');
            return slash >= 0 && slash < raw.Length - 1 ? raw[(slash + 1)..] : raw;
        }
    }

    public override string WorkspaceTooltip
    {
        get
        {
            var lines = new List<string>(3);
            // Cloud sessions add a "Cloud" suffix to the harness name, e.g. "Codex · Cloud".
            var prefix = IsCloudWorkspace ? $"{HarnessDisplayName} · Cloud" : HarnessDisplayName;
            // Only the first line of the agent message, capped at 120 characters, is shown, so a
            // long stack trace cannot swamp the tooltip.
            if (IsAgentFailed && FirstLine(AgentMessage, 120) is { } snippet)
            {
                // The bounded snippet is what turns a failed-agent tooltip from "go read the
                // ErrorReported event log" into an answer (wedge scope "tooltips, error snippets").
                lines.Add($"{prefix} · {AgentStatusText}: {snippet}");
            }
            else if (HasAgentStatus)
            {
                lines.Add($"{prefix} · {AgentStatusText}");
            }
            else if (HarnessKind is not null || IsCloudWorkspace)
            {
                lines.Add(prefix);
            }

            if (!string.IsNullOrWhiteSpace(SourceIssueTitle))
            {
                lines.Add(SourceIssueRef.FormatLabel(SourceIssueNumber, SourceIssueTitle!));
            }
            // The path is always the last line, so every tooltip names the folder on disk.
            lines.Add(Path);
            return string.Join("\n", lines);
        }
    }

    public override string WorkspaceAccessibleName
        => OwningFolderSession is { } session
            ? $"{session.WorkspaceAccessibleName}, {FolderSessionMarkerText}"
            : base.WorkspaceAccessibleName;

    public override string InboxContext => BranchName ?? DisplayName;

    /// <summary>
    /// Text chips rendered next to the branch.
    /// </summary>
    public string Badges
    {
        get
        {
            var chips = new List<string>(3);
            if (IsPrimary) chips.Add("primary");
            if (IsLocked) chips.Add("locked");
            if (IsPrunable) chips.Add("prunable");
            // No chips yields an empty string rather than "[]", e.g. primary and locked give
            // "[primary, locked]".
            return chips.Count == 0 ? string.Empty : "[" + string.Join(", ", chips) + "]";
        }
    }

    public WorktreeNodeViewModel(WorktreeListItem item)
    {
        Id = item.Id;
        RepositoryId = item.RepositoryId;
        Apply(item);
    }

    /// <summary>Updates observable fields from a fresh DTO without resetting selection state.</summary>
    public void Apply(WorktreeListItem item)
    {
        Path = item.Path;
        BranchName = item.BranchName;
        // The explicit string? cast gives the conditional a nullable type that null can fill.
        HeadSha = item.HeadSha is { } s ? (string?)s : null;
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
        // Never wipe a live status with a null from a refetch.
        if (item.HarnessKind is { Length: > 0 })
        {
            HarnessKind = item.HarnessKind;
        }
        // The cloud session id (detached HEAD) and URL (convenience) — mirrored so the
        // observable property renders the mark. Never wipe a live id with a null
        // from a refetch (the same rule as `harnessKind`).
        if (item.CloudSessionId is { Length: > 0 } cloudId)
        {
            // The URL is taken only together with a non-empty id, so it never outlives or precedes
            // its session.
            CloudSessionId = cloudId;
            CloudSessionUrl = item.CloudSessionUrl;
        }
        // These computed properties have no backing field of their own, so they are raised by hand
        // after every refresh.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(WorkspaceDisplayName));
        OnPropertyChanged(nameof(WorkspaceTooltip));
        OnPropertyChanged(nameof(WorkspaceAccessibleName));
        OnPropertyChanged(nameof(Badges));
    }
}

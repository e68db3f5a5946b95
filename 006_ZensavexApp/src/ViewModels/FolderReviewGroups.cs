using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

// The groups a folder session's review lists (FolderSessionReviewViewModel.Groups): one per repository of the
// session, then the loose files. Written from the review view model's calls and the main window's reads.

/// <summary>One entry of the review's group list, matched across reloads by its <see cref="Key"/>.</summary>
public abstract partial class FolderReviewGroupViewModel : ObservableObject
{
    /// <summary>Stable identity of the group across reloads.</summary>
    public abstract string Key { get; }

    /// <summary>What the list shows for the group.</summary>
    public abstract string Title { get; }

    /// <summary>The group's changes; null while they are unknown.</summary>
    public abstract int? ChangeCount { get; }

    /// <summary>True when the group has changes to review.</summary>
    public bool HasChangeCount => ChangeCount is > 0;

    public string CountText => ChangeCount is { } count ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "–";

    protected void RaiseCount()
    {
        OnPropertyChanged(nameof(ChangeCount));
        OnPropertyChanged(nameof(HasChangeCount));
        OnPropertyChanged(nameof(CountText));
    }
}

/// <summary>A repository of the session, with the worktree detail the review hosts for it.</summary>
public sealed partial class FolderReviewRepositoryGroupViewModel : FolderReviewGroupViewModel
{
    private int? _changeCount;

    [ObservableProperty]
    private WorktreeDetailViewModel? detail;

    /// <summary>How the repository would come back into the original checkout; null while unknown.</summary>
    [ObservableProperty]
    private RepoGroupIntegrationFacts? facts;

    public FolderReviewRepositoryGroupViewModel(string relativePath)
    {
        RelativePath = relativePath;
    }

    public static string KeyFor(string relativePath) => "repo:" + relativePath;

    public override string Key => KeyFor(RelativePath);
    public override string Title => RelativePath.Length == 0 ? "." : RelativePath;
    public override int? ChangeCount => _changeCount;

    public string RelativePath { get; }
    public Guid? RepositoryId { get; private set; }
    public Guid? WorktreeId { get; private set; }
    public string? SourceBranch { get; private set; }
    public WorktreeNodeViewModel? Node { get; private set; }
    public string? BlockedReason { get; private set; }
    public bool IsBlocked => BlockedReason is not null;
    public FolderChangeApplyState GroupApply { get; private set; } = FolderChangeApplyState.NotApplied;

    /// <summary>The details the group hosts (none or its one detail).</summary>
    public IReadOnlyList<WorktreeDetailViewModel> Details => Detail is { } d ? [d] : [];

    /// <summary>Bumped by every facts request, so only the newest read may write <see cref="Facts"/>.</summary>
    internal long FactsTicket { get; set; }

    internal bool IsDetached { get; private set; }

    /// <summary>Takes what the latest review read says about the repository.</summary>
    internal void Update(
        FolderSessionReviewRepository repository, string? blockedReason, WorktreeNodeViewModel? node, FolderChangeApplyState groupApply)
    {
        RepositoryId = repository.RepositoryId;
        WorktreeId = repository.WorktreeId;
        SourceBranch = string.IsNullOrEmpty(repository.SourceBranch) ? null : repository.SourceBranch;
        Node = node;
        BlockedReason = blockedReason;
        GroupApply = groupApply;
        _changeCount = repository.ChangeCount;
        OnPropertyChanged(nameof(RepositoryId));
        OnPropertyChanged(nameof(WorktreeId));
        OnPropertyChanged(nameof(SourceBranch));
        OnPropertyChanged(nameof(Node));
        OnPropertyChanged(nameof(BlockedReason));
        OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(GroupApply));
        RaiseCount();
    }

    /// <summary>The group left the review: facts still being read are dropped.</summary>
    internal void Detach()
    {
        IsDetached = true;
        FactsTicket++;
    }

    partial void OnDetailChanged(WorktreeDetailViewModel? value) => OnPropertyChanged(nameof(Details));
}

/// <summary>The session's loose files: everything outside its repositories.</summary>
public sealed partial class FolderReviewLooseGroupViewModel : FolderReviewGroupViewModel
{
    public FolderReviewLooseGroupViewModel(LooseFilesReviewViewModel loose)
    {
        Loose = loose;
        loose.Files.CollectionChanged += (_, _) => RaiseCount();
        loose.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(LooseFilesReviewViewModel.IsBlocked))
            {
                RaiseCount();
            }
        };
    }

    public LooseFilesReviewViewModel Loose { get; }

    public override string Key => "loose";
    public override string Title => "Loose files";
    public override int? ChangeCount => Loose.IsBlocked ? null : Loose.Files.Count;
}

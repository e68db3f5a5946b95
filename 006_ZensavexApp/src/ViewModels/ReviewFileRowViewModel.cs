using Zensavex.Application.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of the worktree's review (Changes) list: a <see cref="WorkspaceReviewFile"/> wrapped so
/// <see cref="WorktreeDetailViewModel"/> can keep the row while its item stays equal
/// (<see cref="Item"/> is compared by value when the list is merged).
/// </summary>
public sealed class ReviewFileRowViewModel
{
    public ReviewFileRowViewModel(WorkspaceReviewFile item)
    {
        Item = item;
    }

    /// <summary>The underlying review entry.</summary>
    public WorkspaceReviewFile Item { get; }

    /// <summary>Repository-relative path of the file.</summary>
    public string FilePath => Item.FilePath;

    /// <summary>Change kind as git reports it (A, M, D, R, ...).</summary>
    public string Status => Item.Status;

    /// <summary>True when git does not track the file.</summary>
    public bool IsUntracked => Item.IsUntracked;
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the "which worktree should get the picked commit?" dialog shown before a
/// cherry-pick. Lists the repo's existing worktrees plus a manual "open a new worktree" path that
/// defers to the existing create-then-cherry-pick flow.
/// </summary>
public partial class CherryPickTargetDialogViewModel : ViewModelBase
{
    /// <summary>Short form of the commit SHA being picked (for the dialog subtitle).</summary>
    public string Sha { get; }

    /// <summary>Existing worktrees the user can target directly.</summary>
    public ObservableCollection<CherryPickTargetItem> Targets { get; } = new();

    /// <summary>Currently-selected existing worktree, or <c>null</c> if the user hasn't picked one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChoose))]
    private CherryPickTargetItem? selectedTarget;

    /// <summary>True when at least one existing worktree is available — drives the empty-state banner.</summary>
    public bool HasTargets => Targets.Count > 0;

    /// <summary>True when the user can click "Cherry-pick here" — i.e. a target is selected.</summary>
    public bool CanChoose => SelectedTarget is not null;

    /// <summary>Result populated by the user's choice; null until the dialog is confirmed.</summary>
    public CherryPickTargetResult? Result { get; private set; }

    /// <summary>Set by the host (<see cref="Views.CherryPickTargetDialog"/>) so closing closes the Window.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>Short SHA (8 chars) for display.</summary>
    public string ShortSha => new Sha(Sha).Abbreviated(8);

    /// <summary>
    /// Builds one target row per worktree in the order given. An empty list leaves no selection,
    /// which keeps Choose disabled so only the new-worktree path and Cancel remain.
    /// </summary>
    public CherryPickTargetDialogViewModel(string sha, IReadOnlyList<WorktreeNodeViewModel> worktrees)
    {
        // A null sha is rejected here rather than later, when ShortSha would build a Sha value
        // from it during binding.
        Sha = sha ?? throw new ArgumentNullException(nameof(sha));

        foreach (var wt in worktrees)
        {
            Targets.Add(new CherryPickTargetItem(wt.Id, wt.Path, wt.DisplayName, wt.BranchName));
        }
        // Preselects the first worktree so the confirm button starts enabled. With no worktrees
        // this sets null and CanChoose stays false.
        SelectedTarget = Targets.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private void Choose()
    {
        // Guards direct calls that bypass CanExecute. Without a selection nothing is recorded and
        // the dialog stays open.
        if (SelectedTarget is null) return;
        Result = new CherryPickTargetResult(false, SelectedTarget.Id, SelectedTarget.Path);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void OpenNewWorktree()
    {
        // The new-worktree choice carries no target. Guid.Empty and an empty path match what the
        // result record documents for this case.
        Result = new CherryPickTargetResult(true, Guid.Empty, string.Empty);
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Leaves Result null, so the host can tell a cancel apart from either confirmed choice.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

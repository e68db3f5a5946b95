namespace Zensavex.Application.Dto;

/// <summary>
/// One row of the branch-switch modal's target list — a local branch on
/// the task's primary repo. <see cref="CheckedOutAt"/> names the worktree
/// the branch is checked out in, for the modal to display.
/// </summary>
public sealed record BranchSwitchOption(string Name, bool IsCurrent, string CheckedOutAt);

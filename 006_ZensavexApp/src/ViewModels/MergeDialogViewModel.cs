using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Result returned from the merge dialog when the user confirms.
/// </summary>
/// <param name="SourceRef">
/// Source ref to merge into the repository's current branch. Either a local branch name
/// (e.g. <c>"feature/foo"</c>) or a remote-tracking ref (e.g. <c>"origin/feature/foo"</c>).
/// Empty refs are not allowed — the dialog validates before constructing this record.
/// </param>
/// <param name="Mode">Merge mode — see <see cref="MergeMode"/>.</param>
/// <param name="Message">
/// Optional explicit message. Only relevant when <see cref="Mode"/> is
/// <see cref="MergeMode.NoFastForward"/> or <see cref="MergeMode.Squash"/>. Null/empty
/// triggers git's default merge message.
/// </param>
public sealed record MergeDialogResult(string SourceRef, MergeMode Mode, string? Message);

/// <summary>
/// View model for the merge-branch dialog. Owns the pick-a-source UI state and
/// exposes a <see cref="Result"/> that callers read after the dialog closes.
/// </summary>
/// <remarks>
/// Callers construct this view model, populate it via <see cref="LoadAsync"/>,
/// bind to the dialog UI, and inspect <see cref="Result"/>. The view model does not
/// invoke Git directly — it returns the selected source ref + mode + message and
/// leaves the actual git-side effect to the caller.
///
/// Lifecycle: a fresh instance per dialog-open. Branches are loaded once by
/// <see cref="LoadAsync"/>; if the underlying branch list changes mid-dialog (rare), nothing
/// refreshes it automatically. The user can re-open the dialog to refresh.
/// </remarks>
public partial class MergeDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly string? _currentBranchName;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Loading feeds CanMerge, so the Merge button stays disabled until LoadAsync finishes, even
    /// when a preset branch is already selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMerge))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMerge))]
    private string? selectedSourceBranch;

    /// <summary>
    /// Changing the mode must refresh IsMessageRelevant so the message box enables or disables; the
    /// per-mode radio flags are raised in OnSelectedModeChanged below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMessageRelevant))]
    private MergeMode selectedMode = MergeMode.Default;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// The worktree on whose branch the merge will be committed.
    /// </summary>
    public Guid WorktreeId { get; }

    /// <summary>
    /// Active branches the user can pick to merge into the current branch.
    /// Loaded by <see cref="LoadAsync"/>. Values are plain ref names suitable
    /// for display AND for the merge → use the value directly as
    /// <see cref="MergeDialogResult.SourceRef"/>.
    /// </summary>
    public ObservableCollection<string> AvailableBranches { get; } = new();

    /// <summary>
    /// Result. Null until the user clicks Merge and validation passes.
    /// Callers should observe this on dialog close to retrieve what the user
    /// picked.
    /// </summary>
    public MergeDialogResult? Result { get; private set; }

    /// <summary>
    /// Invoked by the view when the dialog needs to close. Argument true on
    /// successful confirmation, false on cancel. The view wires this to its
    /// window dismissal.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Display label for the current branch (what merge will commit into).
    /// </summary>
    public string CurrentBranchLabel =>
        string.IsNullOrEmpty(_currentBranchName) ? "(detached HEAD)" : _currentBranchName!;

    /// <summary>
    /// True when the merge button should be enabled. Source must be selected
    /// and not currently loading.
    /// </summary>
    public bool CanMerge => !IsLoading && !string.IsNullOrWhiteSpace(SelectedSourceBranch);

    // Mode-button group bindings. Avalonia's RadioButton doesn't expose
    // a value-binding pattern; each button binds IsChecked to a per-mode
    // bool property. SelectedMode fans out to them via its partial
    // OnSelectedModeChanged hook: ObservableProperty's
    // NotifyPropertyChangedFor / NotifyPropertiesChangedFor don't compose
    // cleanly across two attributes, so we drive the explicit property
    // notification ourselves.

    public bool IsModeDefault
    {
        get => SelectedMode == MergeMode.Default;
        // Only a true value changes the mode. A radio button that is being unchecked writes false,
        // and ignoring that keeps it from resetting the mode that another button just set.
        set { if (value) SelectedMode = MergeMode.Default; }
    }

    public bool IsModeFastForwardOnly
    {
        get => SelectedMode == MergeMode.FastForwardOnly;
        set { if (value) SelectedMode = MergeMode.FastForwardOnly; }
    }

    public bool IsModeNoFastForward
    {
        get => SelectedMode == MergeMode.NoFastForward;
        set { if (value) SelectedMode = MergeMode.NoFastForward; }
    }

    public bool IsModeSquash
    {
        get => SelectedMode == MergeMode.Squash;
        set { if (value) SelectedMode = MergeMode.Squash; }
    }

    /// <summary>
    /// The generated SelectedMode setter calls this hook after every change, so all four radio
    /// flags are re-read together and exactly one shows as checked.
    /// </summary>
    partial void OnSelectedModeChanged(MergeMode value)
    {
        OnPropertyChanged(nameof(IsModeDefault));
        OnPropertyChanged(nameof(IsModeFastForwardOnly));
        OnPropertyChanged(nameof(IsModeNoFastForward));
        OnPropertyChanged(nameof(IsModeSquash));
    }

    /// <summary>
    /// The message box is enabled (and the value will be honoured by the
    /// commit phase) for the no-fast-forward and squash modes. For the
    /// other modes any message is dropped when the result is built.
    /// Visually disabling the box signals that to the user.
    /// </summary>
    public bool IsMessageRelevant => SelectedMode is MergeMode.NoFastForward or MergeMode.Squash;

    public MergeDialogViewModel(
        Guid repositoryId,
        Guid worktreeId,
        string? currentBranchName,
        string? presetSourceBranch,
        IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        WorktreeId = worktreeId;
        _currentBranchName = currentBranchName;
        _scopeFactory = scopeFactory;

        // A blank or whitespace-only preset is treated as no preset, which lets LoadAsync pick the
        // first branch instead.
        if (!string.IsNullOrWhiteSpace(presetSourceBranch))
            SelectedSourceBranch = presetSourceBranch;
    }

    /// <summary>
    /// Populate <see cref="AvailableBranches"/> asynchronously. Excludes the
    /// current branch (can't merge a branch into itself), so the user only
    /// sees valid source candidates.
    /// </summary>
    /// <remarks>
    /// Resolves the worktree service from a fresh service scope.
    /// </remarks>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Set before any await so CanMerge turns false at once; the finally block always clears
        // it, even after a failure or cancellation.
        IsLoading = true;
        try
        {
            // The scope lives only for this call, so the worktree service is disposed once the
            // branch list has been read.
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            var branches = await worktreeService.ListBranchesAsync(_repositoryId, cancellationToken);

            // Clearing happens only after the list arrives, so a failed fetch leaves the previous
            // entries in place.
            AvailableBranches.Clear();
            foreach (var branch in branches)
            {
                // Exclude the current branch — merging a branch into itself
                // is nonsense. Compare to the bare local-name shape that the
                // current-branch property returns; ListBranchesAsync returns
                // local branches as-is (no origin/ prefix), so direct equality
                // works.
                if (string.IsNullOrEmpty(_currentBranchName)
                    || !string.Equals(branch, _currentBranchName, StringComparison.Ordinal))
                {
                    AvailableBranches.Add(branch);
                }
            }

            // Auto-select the first available branch if no preset and the list
            // is non-empty. If a preset was provided, leave it; if the preset
            // is no longer in the list (deleted in the meantime), also keep it
            // — the merge call will fail with a clear git error and the user
            // can pick something else.
            if (SelectedSourceBranch is null && AvailableBranches.Count > 0)
            {
                // Because this runs after the current branch has been filtered out, the default
                // pick is never the branch being merged into.
                SelectedSourceBranch = AvailableBranches[0];
            }
            else if (SelectedSourceBranch is not null && !AvailableBranches.Contains(SelectedSourceBranch))
            {
                // Edge case: caller-supplied preset is not in the active list
                // (e.g. branch was deleted, or stale preset). Add it explicitly so
                // the combo selection doesn't land blank.
                AvailableBranches.Insert(0, SelectedSourceBranch);
            }
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, becomes a visible message instead of
            // propagating; the dialog stays open with whatever list it already had.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Commit the user's pick to <see cref="Result"/> and close the dialog.
    /// Triggered by the dialog's Merge button. Does nothing while
    /// <see cref="CanMerge"/> is false.
    /// </summary>
    [RelayCommand]
    private void Merge()
    {
        // This repeats the button's enabled check, since the command itself has no CanExecute tied
        // to CanMerge.
        if (!CanMerge) return;

        // Defensive: explicitly clear any leftover ErrorMessage before
        // committing. LoadAsync catches its own exceptions into ErrorMessage,
        // which would otherwise stay visible through a successful merge cycle.
        ErrorMessage = null;

        // A whitespace-only message trims to empty and becomes null below, so git falls back to
        // its default text. Outside no-fast-forward and squash, any typed message is dropped.
        var trimmedMessage = (Message ?? string.Empty).Trim();
        var messageValue = IsMessageRelevant && trimmedMessage.Length > 0 ? trimmedMessage : null;

        // The ref is trimmed here as well, so " main " is returned as "main". CanMerge has already
        // ruled out null and blank values.
        Result = new MergeDialogResult(SelectedSourceBranch!.Trim(), SelectedMode, messageValue);
        // Result is set before the close callback runs, so whatever handles the close can already
        // read it.
        RequestClose?.Invoke(true);
    }

    /// <summary>Dismiss the dialog without producing a result.</summary>
    [RelayCommand]
    private void Cancel()
    {
        // Result is left untouched, which stays null for a fresh instance; callers should read a
        // null Result as cancelled.
        RequestClose?.Invoke(false);
    }
}

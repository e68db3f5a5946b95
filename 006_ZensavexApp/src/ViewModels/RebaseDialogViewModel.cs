using System.Collections.ObjectModel;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public sealed record RebaseDialogResult(
    string OntoRef,
    RebaseOptions Options);

/// <summary>
/// View-model for the <c>RebaseDialog</c>. Loads the local branch list on open,
/// validates that a target branch is selected, and publishes a
/// <see cref="RebaseDialogResult"/> the caller reads after the dialog closes.
/// </summary>
public partial class RebaseDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly string? _currentBranchName;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRebase))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRebase))]
    private string? selectedOntoBranch;

    [ObservableProperty]
    private bool isAutosquash;

    [ObservableProperty]
    private bool isAutostash = true; // safer default

    [ObservableProperty]
    private string? errorMessage;

    public Guid WorktreeId { get; }

    /// <summary>
    /// Branches available as rebase targets. Populated from
    /// <see cref="IWorktreeService.ListBranchesAsync"/>; the current branch is
    /// filtered out so the user can't pick a no-op target.
    /// </summary>
    public ObservableCollection<string> AvailableBranches { get; } = new();

    /// <summary>The branch the dialog was opened from, surfaced in the header copy.</summary>
    public string CurrentBranchLabel => string.IsNullOrEmpty(_currentBranchName)
        ? "(detached HEAD)"
        : _currentBranchName!;

    public bool CanRebase => !IsLoading && !string.IsNullOrWhiteSpace(SelectedOntoBranch);

    /// <summary>Result the user committed to; <c>null</c> when they cancelled.</summary>
    public RebaseDialogResult? Result { get; private set; }

    /// <summary>Closes the dialog. Set by the parent <c>Window</c> when shown.</summary>
    public Action<bool>? RequestClose { get; set; }

    public RebaseDialogViewModel(
        Guid repositoryId,
        Guid worktreeId,
        string? currentBranchName,
        string? presetOntoBranch,
        IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        WorktreeId = worktreeId;
        _currentBranchName = currentBranchName;
        _scopeFactory = scopeFactory;

        // Blank presets are ignored, leaving LoadAsync to pick the first listed branch.
        if (!string.IsNullOrWhiteSpace(presetOntoBranch))
            SelectedOntoBranch = presetOntoBranch;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await worktreeService.ListBranchesAsync(_repositoryId, cancellationToken);
            // Cleared after the service call, so a failed load keeps the previous list and shows
            // the error instead.
            AvailableBranches.Clear();
            foreach (var b in branches)
            {
                // Ordinal comparison, so only an exact name match is dropped; a null or empty
                // current branch drops nothing.
                if (!string.IsNullOrEmpty(_currentBranchName) && string.Equals(b, _currentBranchName, StringComparison.Ordinal))
                    continue;
                AvailableBranches.Add(b);
            }

            // Default-select the first branch if the caller didn't preselect one
            // and the list isn't empty.
            if (SelectedOntoBranch is null && AvailableBranches.Count > 0)
                SelectedOntoBranch = AvailableBranches[0];
            else if (SelectedOntoBranch is not null && !AvailableBranches.Contains(SelectedOntoBranch))
            {
                // Preset branch isn't in the local list — insert at the top so the
                // user can see what they came in with.
                AvailableBranches.Insert(0, SelectedOntoBranch);
            }
        }
        catch (Exception ex)
        {
            // Failures surface as a dialog message instead of propagating to the caller, which
            // would leave the dialog open without explanation.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Reset in finally so CanRebase becomes true again even after an error or
            // cancellation.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Rebase()
    {
        // Guards against the command running while a load is in flight or with no target, since
        // the command doesn't bind CanExecute to CanRebase.
        if (!CanRebase) return;
        ErrorMessage = null;
        // Result is set before RequestClose so the caller reads it once the dialog closes;
        // trimming drops whitespace left from a typed ref.
        Result = new RebaseDialogResult(
            OntoRef: SelectedOntoBranch!.Trim(),
            Options: new RebaseOptions(IsAutosquash, IsAutostash));
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Result stays null on cancel, which callers use to tell cancellation from a chosen
        // rebase.
        RequestClose?.Invoke(false);
    }
}

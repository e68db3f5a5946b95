using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Dialog VM for the native main-mode cherry-pick flow. User picks a source ref (defaulted
/// to the caller's preset, otherwise the first available branch) and selects one or more commits,
/// then clicks Cherry-pick. Produces a <see cref="CherryPickDialogResult"/> comprising the SHAs
/// in chronological (oldest-first) order.
/// </summary>
public partial class CherryPickDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly string? _currentBranchName;
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _suppressReload;
    private int _commitLoadVersion;

    public Guid WorktreeId { get; }

    public CherryPickDialogResult? Result { get; private set; }

    /// <summary>
    /// Closes the hosting window. Set by the view code-behind.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>Branches available as sources, minus the current branch itself.</summary>
    public ObservableCollection<string> AvailableBranches { get; } = new();

    public ObservableCollection<CommitListItemViewModel> Commits { get; } = new();

    /// <summary>Display name of the current branch, or "(detached HEAD)" when there is none.</summary>
    public string CurrentBranchLabel => string.IsNullOrEmpty(_currentBranchName)
        ? "(detached HEAD)"
        : _currentBranchName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCherryPick))]
    private bool isLoading;

    [ObservableProperty]
    private string? selectedSourceBranch;

    [ObservableProperty]
    private bool noCommit;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCherryPick))]
    private int selectedCount;

    partial void OnSelectedSourceBranchChanged(string? value)
    {
        if (_suppressReload)
            return;
        if (string.IsNullOrWhiteSpace(value))
            return;
        _ = LoadCommitsAsync(value, CancellationToken.None);
    }

    public bool CanCherryPick => !IsLoading && SelectedCount > 0;

    public CherryPickDialogViewModel(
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

        // Prefer the caller-supplied source branch.
        // Otherwise LoadAsync picks the first fetched branch.
        if (!string.IsNullOrWhiteSpace(presetSourceBranch))
            selectedSourceBranch = presetSourceBranch;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        // While this flag is set, changing SelectedSourceBranch only records the value. The single
        // commit load then happens once the branch list is complete.
        _suppressReload = true; // populate AvailableBranches without triggering another commits fetch
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            var branches = await worktrees.ListBranchesAsync(_repositoryId, cancellationToken);
            AvailableBranches.Clear();
            foreach (var b in branches)
            {
                if (string.IsNullOrEmpty(_currentBranchName)
                    || !string.Equals(b, _currentBranchName, StringComparison.Ordinal))
                {
                    AvailableBranches.Add(b);
                }
            }

            // If no preset was given and every branch was filtered out, nothing is selected and no
            // commits are loaded.
            if (SelectedSourceBranch is null && AvailableBranches.Count > 0)
            {
                // No caller preset — pick the first branch that isn't the current one.
                SelectedSourceBranch = AvailableBranches[0];
            }
            else if (SelectedSourceBranch is not null && !AvailableBranches.Contains(SelectedSourceBranch))
            {
                // Preset source branch is missing from the list; keep it selectable.
                AvailableBranches.Insert(0, SelectedSourceBranch);
            }

            // The flag is cleared before the awaited load so that later user changes to the branch
            // trigger reloads again. The finally block clears it as well when an earlier step
            // throws.
            _suppressReload = false;
            if (SelectedSourceBranch is not null)
                await LoadCommitsAsync(SelectedSourceBranch, cancellationToken);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            _suppressReload = false;
            IsLoading = false;
        }
    }

    private async Task LoadCommitsAsync(string sourceRef, CancellationToken cancellationToken)
    {
        // LoadCommitsAsync sets IsLoading to false in its own finally block. When it is called
        // from LoadAsync, the flag therefore drops before LoadAsync finishes.
        var version = ++_commitLoadVersion;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Handlers are detached before clearing the list so that removed rows no longer update
            // SelectedCount.
            DetachCommitListeners();
            Commits.Clear();
            // The count is reset to zero because the cleared list has no selections, and this also
            // disables Cherry-pick.
            SelectedCount = 0;

            using var scope = _scopeFactory.CreateScope();
            var worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            // Only the first 100 commits of the source ref are listed, so older commits cannot be
            // picked.
            var entries = await worktrees.ListCommitsAsync(WorktreeId, sourceRef, limit: 100, cancellationToken);
            if (version != _commitLoadVersion)
                return;
            foreach (var e in entries)
            {
                var item = new CommitListItemViewModel(
                    e.Sha,
                    e.ShortSha,
                    e.Subject,
                    e.At,
                    e.Author);
                item.PropertyChanged += OnCommitItemPropertyChanged;
                Commits.Add(item);
            }
        }
        catch (Exception ex)
        {
            if (version == _commitLoadVersion)
                ErrorMessage = ex.Message;
        }
        finally
        {
            if (version == _commitLoadVersion)
                IsLoading = false;
        }
    }

    private void OnCommitItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The count is rebuilt from the whole list on every toggle, so it cannot drift out of step
        // with the rows.
        if (e.PropertyName == nameof(CommitListItemViewModel.IsSelected))
            SelectedCount = Commits.Count(c => c.IsSelected);
    }

    private void DetachCommitListeners()
    {
        foreach (var item in Commits)
            item.PropertyChanged -= OnCommitItemPropertyChanged;
    }

    [RelayCommand]
    private void CherryPick()
    {
        // The command is guarded again here because it can be invoked directly, bypassing the
        // button's enabled state.
        if (!CanCherryPick)
            return;
        ErrorMessage = null;

        // Return SHAs oldest-first (matching chronological apply order).
        var shas = Commits
            .Where(c => c.IsSelected)
            .OrderBy(c => c.At)
            .Select(c => c.Sha)
            .ToArray();

        Result = new CherryPickDialogResult(shas, NoCommit);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Go to branch panel (ZENSAVEX-27). The list comes from one read-only git call (<see cref="IWorktreeService.GetBranchSwitchOptionsAsync"/>) and
/// is filtered locally, so typing never runs git. Switching is <see cref="IWorktreeService.SwitchBranchAsync"/>, which asks only when the working
/// tree has changes git can't carry over; that case is confirmed here and, once confirmed, resolved by <b>stashing before
/// switching</b> (ZENSAVEX-226), never by offering to discard.
/// </summary>
public partial class BranchSwitcherViewModel : ViewModelBase
{
    private readonly WorktreeNodeViewModel _node;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Identifies the current load, so a late reply from a load that was superseded (the panel closed and reopened meanwhile)
    /// does not overwrite the newer one.
    /// </summary>
    private int _loadTicket;

    /// <summary>Raised when a switch succeeds.</summary>
    public event EventHandler<BranchSwitchResult>? Switched;

    public BranchSwitcherViewModel(WorktreeNodeViewModel node, IServiceScopeFactory scopeFactory)
    {
        _node = node;
        _scopeFactory = scopeFactory;
    }

    public ObservableCollection<BranchSwitchItemViewModel> Items { get; } = [];

    public ObservableCollection<BranchSwitchItemViewModel> FilteredItems { get; } = [];

    [ObservableProperty] private string filter = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoMatches))]
    private bool isLoading;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SwitchCommand))]
    private bool isSwitching;

    /// <summary>Shown in place of the list when the branch reference could not be read (ZENSAVEX-97).</summary>
    [ObservableProperty]
    private string? loadError;

    [ObservableProperty] private string? error;

    /// <summary>True only once a load completed, found branches, and the filter matches none.</summary>
    public bool HasNoMatches => !IsLoading && LoadError is null && Items.Count > 0 && FilteredItems.Count == 0;

    partial void OnFilterChanged(string value) => RefreshFilter();

    partial void OnLoadErrorChanged(string? value) => OnPropertyChanged(nameof(HasNoMatches));

    private void RefreshFilter()
    {
        var text = Filter?.Trim() ?? string.Empty;
        FilteredItems.Clear();
        foreach (var item in Items)
        {
            if (text.Length is 0 || item.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                FilteredItems.Add(item);
            }
        }

        OnPropertyChanged(nameof(HasNoMatches));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Taking a new ticket first makes any load still in flight stale, so its reply, error or
        // finally step is dropped rather than applied over this one.
        var ticket = ++_loadTicket;
        // Clearing the filter here runs RefreshFilter against the old list, which is harmless; the
        // fresh list is filtered again once it arrives.
        Filter = string.Empty;
        Error = null;
        LoadError = null;
        IsLoading = true;
        try
        {
            IReadOnlyList<BranchSwitchOption> options;
            using (var scope = _scopeFactory.CreateScope())
            {
                options = await scope.ServiceProvider.GetRequiredService<IWorktreeService>().GetBranchSwitchOptionsAsync(_node.Id);
            }

            // A reply for a superseded ticket must not touch Items: the newer load owns the list,
            // the error and the loading flag.
            if (ticket != _loadTicket)
            {
                return;
            }

            Items.Clear();
            foreach (var option in options)
            {
                Items.Add(new BranchSwitchItemViewModel(option.Name, option.IsCurrent, option.CheckedOutAt));
            }

            RefreshFilter();
        }
        catch (Exception ex)
        {
            // A stale failure is ignored as well, so an old error never replaces a newer load's
            // results.
            if (ticket != _loadTicket)
            {
                return;
            }

            // On failure the list is emptied so stale rows cannot be switched to while LoadError
            // is shown; HasNoMatches stays false because Items is empty.
            Items.Clear();
            RefreshFilter();
            LoadError = "Couldn't list branches: " + ex.Message;
        }
        finally
        {
            // Only the current load may clear IsLoading; an older one finishing first would
            // otherwise hide the spinner while the newer call still runs.
            if (ticket == _loadTicket)
            {
                IsLoading = false;
            }
        }
    }

    private bool CanSwitch(BranchSwitchItemViewModel? item) => !IsSwitching && item is { CanSwitchTo: true };

    [RelayCommand(CanExecute = nameof(CanSwitch))]
    private async Task SwitchAsync(BranchSwitchItemViewModel? item)
    {
        // Re-checked because the command can also be invoked directly, and IsSwitching may have
        // changed since CanExecute was last evaluated.
        if (!CanSwitch(item))
        {
            return;
        }

        var branch = item!.Name;
        // Null when neither the list nor the node knows a branch, which the stash message treats
        // as a detached HEAD.
        var branchFrom = Items.FirstOrDefault(i => i.IsCurrent)?.Name ?? _node.BranchName;
        Error = null;
        IsSwitching = true;

        // True once the user's changes have been moved into the stash, so a later failure can say where they are (ZENSAVEX-226).
        var stashed = false;
        BranchSwitchOutcome outcome;
        try
        {
            try
            {
                outcome = await RunSwitchAsync(branch);
            }
            catch (GitLocalChangesWouldBeOverwrittenException ex)
            {
                // The switch stopped before touching anything: git knew those files would be overwritten (ZENSAVEX-55). Ask before
                // going any further.
                IsSwitching = false;
                // IsSwitching was cleared just before this so the panel is not shown as busy while
                // the dialog waits; declining returns with nothing stashed and no error.
                using (var confirmScope = _scopeFactory.CreateScope())
                {
                    if (!await confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>()
                        .ConfirmStashAndSwitchAsync(branch, ex.Paths))
                    {
                        return;
                    }
                }

                // Set again before stashing so a second switch cannot start while the stash and
                // retry run.
                IsSwitching = true;

                // Stash rather than force (ZENSAVEX-226): stashing gets the tree clean first and leaves the changes recoverable
                // in the Stash tab.
                var fromLabel = branchFrom ?? "a detached HEAD";
                var stashMessage = $"Before switching from {fromLabel} to {branch}";
                try
                {
                    using var stashScope = _scopeFactory.CreateScope();
                    var stashService = stashScope.ServiceProvider.GetRequiredService<IStashService>();
                    await stashService.PushAsync(_node.Id, stashMessage, true, false);
                }
                catch (Exception stashFailure)
                {
                    // A stash failure is reported separately because the tree may already be
                    // partly emptied; the outer handler would not say where the files went.
                    Error = await DescribeStashFailureAsync(stashFailure, stashMessage);
                    return;
                }

                stashed = true;
                // A failure from this retry reaches the outer handler with stashed true, so the
                // message points the user to the Stash tab.
                outcome = await RunSwitchAsync(branch);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the first switch attempt or the dialog, ends here; the stash
            // hint is added only once changes were really moved.
            Error = stashed ? ex.Message + " Your changes are in the Stash tab." : ex.Message;
            return;
        }
        finally
        {
            IsSwitching = false;
        }

        // Raised outside the try so an exception from a Switched handler is not reported as a
        // switch failure.
        Switched?.Invoke(this, new BranchSwitchResult(branch, stashed, outcome.Warning));
    }

    /// <summary>
    /// Establishes whether the stash took anything, for a failure that landed after the working tree was emptied (ZENSAVEX-129).
    /// </summary>
    /// <remarks>
    /// Listing by our own marker rather than taking the service's word for what the stash command left behind: Windows holds a
    /// transient lock on directories it has just deleted, so its cleanup step can fail while the stash is stored in full (ZENSAVEX-63).
    /// A marker that is not found, or a list that cannot be read, gets the general advice to check the Stash tab.
    /// </remarks>
    private async Task<string> DescribeStashFailureAsync(Exception failure, string stashMessage)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Listed by repository rather than by worktree node, since the stash is shared across
            // the repository's worktrees.
            var entries = await scope.ServiceProvider.GetRequiredService<IStashService>().ListAsync(_node.RepositoryId);
            if (entries.Any(e => IsEntryFor(e.Message, stashMessage)))
            {
                // Finding the marker means the stash was stored even though the command reported
                // failure, so the changes are not lost.
                return failure.Message + " Your changes may be partly in the Stash tab. Check it before retrying.";
            }
        }
        catch (Exception)
        {
            // Falls through to the general advice below.
        }

        return failure.Message + " If files are missing, check the Stash tab.";
    }

    /// <summary>The marker itself or the entry it produces, for the ": string" shapes messages take (see StashContextFormatter).</summary>
    private static bool IsEntryFor(string? listed, string message)
        => string.Equals(listed, message, StringComparison.Ordinal)
            || (listed?.EndsWith(": " + message, StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Each switch gets its own scope so the service is not reused between the first attempt and
    /// the retry after stashing.
    /// </summary>
    private async Task<BranchSwitchOutcome> RunSwitchAsync(string branch)
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IWorktreeService>().SwitchBranchAsync(_node.Id, branch);
    }
}

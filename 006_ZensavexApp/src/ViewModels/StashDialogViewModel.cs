/*
 * Backs a dialog that lists a repository's stashes and lets the user push, apply, pop, drop or
 * view the diff of one. Each operation gets IStashService from a fresh DI scope and sets IsBusy
 * around the call. Any exception's message goes into ErrorMessage instead of being thrown. Push,
 * pop and drop then rebuild the list through LoadAsync, which tries to keep the same stash
 * selected. ChangedWorkingTree records a successful push, apply or pop, and Close passes that flag
 * to RequestClose.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

public partial class StashDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Listing, dropping and diffing use the repository id, while push, apply and pop act on the
    /// worktree id below.
    /// </summary>
    private readonly Guid _repositoryId;
    private readonly Guid _worktreeId;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Both flags feed CanPushStash and CanActOnSelected, so changing either raises change
    /// notifications for those computed properties too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPushStash), nameof(CanActOnSelected))]
    private bool isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPushStash), nameof(CanActOnSelected))]
    private bool isBusy;

    [ObservableProperty] private string newStashMessage = string.Empty;
    [ObservableProperty] private bool includeUntracked;
    [ObservableProperty] private bool keepIndex;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanActOnSelected))]
    private StashItemViewModel? selectedStash;

    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string diffText = string.Empty;
    [ObservableProperty] private bool isDiffVisible;
    /// <summary>
    /// Nothing notifies this automatically, so LoadAsync raises it by hand. It stays false during a
    /// load, even when the list is empty.
    /// </summary>
    public bool HasNoStashes =>
        Stashes.Count == 0 && !IsLoading;

    public ObservableCollection<StashItemViewModel> Stashes { get; } = new();

    /// <summary>
    /// Raised so the view closes the dialog. The bool indicates whether
    /// the working tree was changed (true) or not (false).
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>True when at least one stash operation changed the working tree; the caller
    /// should refresh working-tree status when this is true.</summary>
    public bool ChangedWorkingTree { get; private set; }

    public StashDialogViewModel(Guid repositoryId, Guid worktreeId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _worktreeId = worktreeId;
        _scopeFactory = scopeFactory;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

            var entries = await stashService.ListAsync(_repositoryId, cancellationToken);
            // Captured before the list is rebuilt. The items are new objects, so the selection can
            // only be matched again by ref.
            var previousRef = SelectedStash?.Ref;

            Stashes.Clear();
            foreach (var e in entries)
                Stashes.Add(new StashItemViewModel(e));

            // If the previous ref is gone after a pop or drop, selection falls back to the first
            // entry. With an empty list it becomes null, which makes CanActOnSelected false.
            SelectedStash = previousRef is not null
                ? Stashes.FirstOrDefault(s => s.Ref == previousRef) ?? Stashes.FirstOrDefault()
                : Stashes.FirstOrDefault();

            OnPropertyChanged(nameof(HasNoStashes));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            // Raised again once IsLoading is false, because the notification inside the try was
            // sent while IsLoading was still true.
            OnPropertyChanged(nameof(HasNoStashes));
        }
    }

    public bool CanPushStash => !IsLoading && !IsBusy;

    [RelayCommand]
    private async Task PushAsync()
    {
        // The command has no CanExecute declared, so this guard is what stops a push while loading
        // or busy.
        if (!CanPushStash)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A blank or whitespace-only message trims to empty and is passed as null rather than
            // as an empty string.
            var trimmed = (NewStashMessage ?? string.Empty).Trim();
            var message = trimmed.Length > 0 ? trimmed : null;

            // The scope is disposed before LoadAsync runs, which creates its own scope.
            using (var scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

                await stashService.PushAsync(_worktreeId, message, IncludeUntracked, KeepIndex);
            }

            // Clear the message and options on success.
            NewStashMessage = string.Empty;
            IncludeUntracked = false;
            KeepIndex = false;

            // Stashing changes the index/worktree, so the parent's working-tree
            // status must refresh once the dialog closes.
            ChangedWorkingTree = true;
            // Hidden so a diff of the earlier selection isn't left beside the reloaded list.
            IsDiffVisible = false;
            DiffText = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // The list reloads even when the push fails, so it always matches the repository;
        // LoadAsync leaves ErrorMessage alone, so a push error stays shown after the reload.
        await LoadAsync();
    }

    public bool CanActOnSelected => !IsLoading && !IsBusy && SelectedStash is not null;

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // SelectedStash is checked again for null analysis, although CanActOnSelected already
        // requires it.
        if (!CanActOnSelected || SelectedStash is null)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

            // Apply is not followed by a reload, so the list, the selection and any shown diff
            // stay as they were.
            await stashService.ApplyAsync(_worktreeId, SelectedStash.Ref);
            ChangedWorkingTree = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PopAsync()
    {
        if (!CanActOnSelected || SelectedStash is null)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

                await stashService.PopAsync(_worktreeId, SelectedStash.Ref);
            }
            ChangedWorkingTree = true;
            IsDiffVisible = false;
            DiffText = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally block, so the list is refreshed even when the pop failed.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DropAsync()
    {
        if (!CanActOnSelected || SelectedStash is null)
            return;

        // Confirmation happens before IsBusy is set, so declining returns without touching busy
        // state or ErrorMessage.
        using (var confirmScope = _scopeFactory.CreateScope())
        {
            var confirm = confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
            var approved = await confirm.ConfirmDropStashAsync(SelectedStash.Ref, SelectedStash.Message);
            if (!approved)
                return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

                await stashService.DropAsync(_repositoryId, SelectedStash.Ref);
            }
            // Drop doesn't set ChangedWorkingTree, so a drop alone won't make the caller refresh
            // working-tree status.
            IsDiffVisible = false;
            DiffText = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowDiffAsync()
    {
        if (!CanActOnSelected || SelectedStash is null)
            return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();

            // The diff is only shown after the service call succeeds. On failure, the previous
            // DiffText and visibility remain.
            var diff = await stashService.ShowDiffAsync(_repositoryId, SelectedStash.Ref);
            DiffText = diff;
            IsDiffVisible = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(ChangedWorkingTree);
}

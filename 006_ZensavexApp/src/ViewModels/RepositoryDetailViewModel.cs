using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Detail pane shown when a repository node is selected. It hosts repository
/// integrations and the pull requests linked to that repository's integration accounts.
/// </summary>
public partial class RepositoryDetailViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public RepositoryNodeViewModel Node { get; }

    /// <summary>Integration accounts linked to this repository, for the Pull Requests tab.</summary>
    public ObservableCollection<IntegrationAccountListItem> Accounts { get; }

    public ObservableCollection<PrListItemViewModel> PullRequests { get; }

    public IReadOnlyList<PrFilter> AvailableFilters { get; }

    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    private IntegrationAccountListItem? selectedAccount;

    [ObservableProperty]
    private PrFilter selectedFilter = PrFilter.All;

    [ObservableProperty]
    private bool isSyncing;

    [ObservableProperty]
    private bool isLoadingPrs;

    [ObservableProperty]
    private bool isCheckingOut;

    /// <summary>ID of the PR whose checkout is in progress, so only its button disables.</summary>
    [ObservableProperty]
    private Guid? checkingOutPrId;

    [ObservableProperty]
    private string? prError;

    [ObservableProperty]
    private string? prStatusMessage;

    public bool HasAccounts => Accounts.Count > 0;

    public bool HasNoAccounts => Accounts.Count == 0;

    /// <summary>
    /// Raised after a branch is checked out into a new worktree, so the host window can
    /// refresh the tree and select the new worktree node.
    /// </summary>
    public event EventHandler<PrCheckoutResult>? WorktreeCreated;

    /// <summary>
    /// Raised when the user asks to open a PR's comment thread as a tab.
    /// </summary>
    public event EventHandler<OpenCommentsEventArgs>? CommentsRequested;

    /// <summary>
    /// Opens the main window on its Integration tab. Wired by the host window,
    /// which owns window navigation; unset outside the desktop host.
    /// </summary>
    public Func<Task>? OpenIntegrationsAction { get; set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Accounts load before PRs, so the selection change during the reload can start a second
        // PR load that overlaps this one.
        await ReloadAccountsAsync(cancellationToken);
        await LoadPrsAsync(cancellationToken);
    }

    /// <summary>
    /// Reloads the accounts linked to this repository and keeps the current selection
    /// when that account is still linked. Runs on open and after returning from the
    /// Integration tab, where links may have changed.
    /// </summary>
    public async Task ReloadAccountsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();

        var accounts = await service.ListForRepositoryAsync(Node.Id, cancellationToken);

        var previousId = SelectedAccount?.Id;

        Accounts.Clear();
        foreach (var account in accounts)
        {
            Accounts.Add(account);
        }

        // Keeps the earlier account when it is still linked; otherwise it falls back to the first
        // account, or null when none are linked. Changing the selection triggers a PR reload
        // through OnSelectedAccountChanged.
        SelectedAccount = previousId is { } id
            ? Accounts.FirstOrDefault(a => a.Id == id) ?? Accounts.FirstOrDefault()
            : Accounts.FirstOrDefault();

        // These are computed from Accounts.Count and raise no notification themselves, so they
        // have to be refreshed by hand after the collection is rebuilt.
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(HasNoAccounts));
    }

    public async Task LoadPrsAsync(CancellationToken cancellationToken = default)
    {
        IsLoadingPrs = true;
        PrError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPrService>();

            // Only the repository and filter are sent; the selected account does not narrow this
            // query.
            var prs = await service.ListAsync(Node.Id, SelectedFilter, cancellationToken);

            PullRequests.Clear();
            foreach (var pr in prs)
            {
                PullRequests.Add(new PrListItemViewModel(pr));
            }
        }
        catch (Exception ex)
        {
            PrError = ex.Message;
        }
        finally
        {
            IsLoadingPrs = false;
        }
    }

    /// <summary>Account scope changed: reload its PRs.</summary>
    partial void OnSelectedAccountChanged(IntegrationAccountListItem? value)
    {
        // Fire-and-forget. LoadPrsAsync catches its own exceptions and writes them to PrError, so
        // the discarded task does not fault unobserved. Overlapping reloads can interleave their
        // Clear and Add calls.
        _ = LoadPrsAsync();
    }

    /// <summary>Open/all toggle changed: reload.</summary>
    partial void OnSelectedFilterChanged(PrFilter value)
    {
        _ = LoadPrsAsync();
    }

    [RelayCommand]
    private async Task OpenIntegrationsAsync()
    {
        if (OpenIntegrationsAction is not null)
        {
            await OpenIntegrationsAction();
        }

        // Runs even when no host action is wired, because links may have changed on the
        // Integration tab.
        await ReloadAccountsAsync();
    }

    [RelayCommand]
    private async Task SyncPrsAsync()
    {
        // A sync needs an account. With no selection the command does nothing and leaves earlier
        // status and error text in place.
        if (SelectedAccount is not { } account)
        {
            return;
        }

        IsSyncing = true;
        PrError = null;
        PrStatusMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPrService>();

            var report = await service.SyncForRepositoryAsync(Node.Id, account.Id);

            PrStatusMessage =
                $"Synced: {report.Added} added, {report.Updated} updated, {report.Closed} closed.";

            // A reload failure is caught inside LoadPrsAsync, so the sync status message stays
            // visible next to any PrError.
            await LoadPrsAsync();
        }
        catch (Exception ex)
        {
            PrError = ex.Message;
        }
        finally
        {
            IsSyncing = false;
        }
    }

    /// <summary>
    /// Checks out a PR's head branch into a worktree and raises <see cref="WorktreeCreated"/>.
    /// </summary>
    [RelayCommand]
    private async Task CheckoutPrAsync(PrListItemViewModel? pr)
    {
        // The IsCheckingOut guard allows only one checkout at a time; any click during a checkout
        // is ignored.
        if (pr is null || IsCheckingOut)
        {
            return;
        }

        IsCheckingOut = true;
        CheckingOutPrId = pr.Item.Id;
        PrError = null;
        PrStatusMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPrService>();

            var result = await service.CheckoutPrAsync(pr.Item.Id);

            PrStatusMessage = result.AlreadyExisted
                ? $"PR #{pr.Item.ExternalId} already checked out at {result.WorktreePath}"
                : $"Checked out PR #{pr.Item.ExternalId} to {result.WorktreePath}";

            // Raised even when the worktree already existed, so the host can still select it.
            WorktreeCreated?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            PrError = ex.Message;
        }
        finally
        {
            IsCheckingOut = false;
            // Cleared in finally so the PR's button enables again after either success or failure.
            CheckingOutPrId = null;
        }
    }

    /// <summary>
    /// Opens the PR's comment thread as a tab in the workspace. The request is raised
    /// as an event for the host window to route into its tab collection.
    /// </summary>
    [RelayCommand]
    private void OpenComments(PrListItemViewModel? pr)
    {
        if (pr is null)
        {
            return;
        }

        // The row's state goes with the request, so the host can title the tab without loading the
        // PR again.
        CommentsRequested?.Invoke(
            this,
            new OpenCommentsEventArgs(pr.Item.Id, pr.Item.ExternalId, pr.Item.Title, pr.Item.State));
    }
}

/*
 * Partial change handlers for the main window's observable properties, keeping dependent state in
 * step when one of them is set. Changing the selection tears down the current worktree or
 * repository detail view model, unhooking its events, then builds and wires a new one and passes
 * it to the AI panel. The current repository and the current folder exclude each other, so setting
 * one clears the other and re-runs that handler. The remaining handlers notify derived filtered
 * lists, push flags to child view models, or fall back to the Inbox tab when a visible tab is
 * hidden.
 */
using System.Text.Json;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Domain;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    partial void OnSelectionChanged(object? value)
    {
        // The old detail is unhooked before its field is replaced, so its events no longer reach
        // this view model.
        if (_worktreeDetail is not null)
        {
            UnwireWorktreeDetail(_worktreeDetail);
        }
        if (value is not null)
        {
            ClearFolderReview();
        }
        if (_repositoryDetail is not null)
        {
            _repositoryDetail.WorktreeCreated -= OnWorktreeCreated;
            _repositoryDetail.CommentsRequested -= OnCommentsRequested;
        }

        _worktreeDetail = null;
        _repositoryDetail = null;

        // Without a scope factory no detail is built, and both detail fields stay null. Loading
        // starts without being awaited, so the handler returns at once.
        if (value is WorktreeNodeViewModel worktree && _scopeFactory is not null)
        {
            _worktreeDetail = new WorktreeDetailViewModel(worktree, _scopeFactory, ShowCoauthors, true);
            WireWorktreeDetail(_worktreeDetail, false);
            _worktreeDetail.LoadStatusCommand.ExecuteAsync(null);
        }
        else if (value is RepositoryNodeViewModel repository && _scopeFactory is not null)
        {
            _repositoryDetail = new RepositoryDetailViewModel(repository, _scopeFactory);
            _repositoryDetail.WorktreeCreated += OnWorktreeCreated;
            _repositoryDetail.CommentsRequested += OnCommentsRequested;
            _repositoryDetail.OpenIntegrationsAction = OpenRepositoryAccountsAsync;
            _repositoryDetail.InitializeAsync(default);
        }

        // These are raised only after both fields are replaced, so bindings read the new detail or
        // null.
        OnPropertyChanged("Detail");
        OnPropertyChanged("CurrentWorktreeDetail");

        if (AiPanel is not null)
        {
            // A selection that is not a worktree passes null here, clearing the panel's git
            // context.
            AiPanel.GitDetail = _worktreeDetail;
            AiPanel.Properties.SetContext(value as WorktreeNodeViewModel);
            RefreshStatusOffProbeAsync(value as WorktreeNodeViewModel);
        }
    }

    partial void OnCurrentRepositoryChanged(RepositoryNodeViewModel? value)
    {
        // Clearing the folder re-enters OnCurrentFolderChanged with null. That drops any folder
        // review, and because CurrentRepository is already set, the AI panel is not reset to
        // empty.
        if (value is not null && CurrentFolder is not null)
        {
            CurrentFolder = null;
        }
        if (value is not null)
        {
            ClearFolderReview();
        }

        EnsureSelectedRepositoryVisible();
        _highlightedRow = null;
        UpdateSidebarHighlights();
        AiPanel?.ShowRepository(value?.CanonicalPath, value?.Id);

        OnPropertyChanged("CurrentRepositoryWorktrees");
        OnPropertyChanged("FilteredCurrentRepositoryWorktrees");
        // Branches from the previous repository are discarded and reloaded only while
        // ShowAllBranches is on.
        AllLocalBranches.Clear();
        OnPropertyChanged("FilteredBranchPickerItems");

        if (ShowAllBranches)
        {
            LoadAllLocalBranchesAsync();
        }
    }

    partial void OnRepositoryFilterChanged(string value)
    {
        OnPropertyChanged("FilteredRepositories");
    }

    partial void OnBranchFilterChanged(string value)
    {
        OnPropertyChanged("FilteredCurrentRepositoryWorktrees");
        OnPropertyChanged("FilteredBranchPickerItems");
    }


    partial void OnBranchPickerTabIndexChanged(int value)
    {
        // Pull requests load only when that tab is chosen and a worktree detail exists; otherwise
        // nothing happens.
        if (BranchPickerTab == BranchPickerTab.PullRequests && _worktreeDetail is not null)
        {
            _worktreeDetail.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
        }
    }

    partial void OnShowActivityBarChanged(bool value)
    {
        if (!value)
        {
            // Hiding the whole activity bar always resets to Inbox, unlike the handlers below,
            // which reset only when their own tab is active.
            SelectedActivityTab = ActivityTab.Inbox;
        }
    }

    partial void OnShowCoauthorsChanged(bool value)
    {
        if (_worktreeDetail is not null)
        {
            _worktreeDetail.CoauthorsEnabled = value;
        }
        if (_folderReview is not null)
        {
            _folderReview.CoauthorsEnabled = value;
            // Details created by the folder review get the flag as well, so every open detail
            // stays consistent.
            foreach (var detail in _folderReview.CreatedDetails)
            {
                detail.CoauthorsEnabled = value;
            }
        }
    }

    partial void OnShowAutomationChanged(bool value)
    {
        if (!value && SelectedActivityTab == ActivityTab.Automation)
        {
            SelectedActivityTab = ActivityTab.Inbox;
        }
    }

    partial void OnShowRepositoriesDashboardChanged(bool value)
    {
        if (!value && SelectedActivityTab == ActivityTab.Repositories)
        {
            SelectedActivityTab = ActivityTab.Inbox;
        }
    }


    partial void OnSidebarWidthChanged(double value)
    {
        // Only widths set while expanded and within the allowed range are remembered, so a narrow
        // collapsed width is never stored for later restoring.
        if (IsSidebarExpanded && value >= SidebarExpandedMinWidth && value <= SidebarExpandedMaxWidth)
        {
            _rememberedExpandedWidth = value;
        }
    }

    partial void OnCurrentFolderChanged(FolderNodeViewModel? value)
    {
        // A folder review belongs to one folder, so it is dropped when another folder is chosen or
        // the folder is cleared.
        if (_folderReview is not null && _folderReview.Session.FolderId != value?.Id)
        {
            ClearFolderReview();
        }

        if (value is not null)
        {
            if (CurrentRepository is not null)
            {
                CurrentRepository = null;
            }
            EnsureSelectedRepositoryVisible();
            _highlightedRow = null;
            UpdateSidebarHighlights();
            AiPanel?.ShowRepository(value.CanonicalPath, null);
            return;
        }

        // With neither folder nor repository selected, the AI panel is shown with no context.
        if (CurrentRepository is null)
        {
            AiPanel?.ShowRepository(null, null);
        }
    }
}

/*
 * Sets up the worktree detail pane before any data loads. It stores the node, scope factory and
 * flags, and creates every list the views bind to as an empty collection. It ties the coauthor
 * lists to their Has* properties, builds the submodule and branch-switcher child models, and
 * starts reading the repository's pull strategy in the background.
 */
using System;
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The constructor the callers use (<c>MainWindowViewModel</c> for the selected worktree,
/// <c>FolderSessionReviewViewModel</c> for a folder session's review), written from the
/// get-only members the other pieces read.
/// </summary>
public partial class WorktreeDetailViewModel
{
    public WorktreeDetailViewModel(
        WorktreeNodeViewModel node,
        IServiceScopeFactory scopeFactory,
        bool coauthorsEnabled,
        bool aiAvailable = false,
        bool folderSessionGitReview = false)
    {
        Node = node;
        _scopeFactory = scopeFactory;
        AiAvailable = aiAvailable;
        // The clock the review-facts and branch-PR-checks throttles read (a seam the tests may replace).
        UtcNow = () => DateTime.UtcNow;
        // folderSessionGitReview: the folder-session review passes it by name; nothing here reads it.

        using (IServiceScope scope = scopeFactory.CreateScope())
        {
            // A short-lived scope is opened only to resolve the highlighter; when the container
            // has none registered, a default instance is made, so DiffHighlighter is set either
            // way.
            DiffHighlighter = scope.ServiceProvider.GetService<DiffSyntaxHighlighter>() ?? new DiffSyntaxHighlighter();
        }

        // Each collection exists before anything else can run, so bindings and later loads find a
        // collection rather than null.
        StatusRows = new ObservableCollection<FileStatusRowViewModel>();
        FilteredStatusRows = new ObservableCollection<FileStatusRowViewModel>();
        SelectedFiles = new ObservableCollection<FileStatusRowViewModel>();
        DiffLines = new ObservableCollection<DiffLineViewModel>();
        HistoryRows = new ObservableCollection<CommitListItemViewModel>();
        FilteredHistoryRows = new ObservableCollection<CommitListItemViewModel>();
        GraphRows = new ObservableCollection<CommitGraphRowViewModel>();
        StashRows = new ObservableCollection<StashItemViewModel>();
        DiscardableHunks = new ObservableCollection<DiffHunkActionViewModel>();
        BlameLines = new ObservableCollection<BlameLine>();
        PrAccounts = new ObservableCollection<IntegrationAccountListItem>();
        PullRequests = new ObservableCollection<PrListItemViewModel>();
        PrFilterOptions = Enum.GetValues<PrFilter>();
        PrChangedFiles = new ObservableCollection<PrChangedFileViewModel>();
        CommitChangedFiles = new ObservableCollection<PrChangedFileViewModel>();
        ReviewFiles = new ObservableCollection<ReviewFileRowViewModel>();
        PullStrategyOptions = Enum.GetValues<PullStrategy>();
        Coauthors = new ObservableCollection<CoauthorEntryViewModel>();
        ContributorCandidates = new ObservableCollection<CoauthorEntryViewModel>();
        // Any add, remove or clear on these lists raises HasCoauthors or HasContributorCandidates,
        // so views bound to those flags read them again.
        Coauthors.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasCoauthors));
        ContributorCandidates.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasContributorCandidates));

        // Separate backing lists for the PR, commit, stash and review diffs; the public DiffLines
        // list is created apart from them.
        _prDiffLines = new ObservableCollection<DiffLineViewModel>();
        _commitDiffLines = new ObservableCollection<DiffLineViewModel>();
        _stashDiffLines = new ObservableCollection<DiffLineViewModel>();
        _reviewDiffLines = new ObservableCollection<DiffLineViewModel>();

        CoauthorsEnabled = coauthorsEnabled;

        Submodules = new SubmodulesPanelViewModel(node.RepositoryId, scopeFactory);
        BranchSwitcher = new BranchSwitcherViewModel(node, scopeFactory);
        // Subscribed only after BranchSwitcher is built; the switcher then holds a reference to
        // this pane through OnBranchSwitcherSwitched.
        BranchSwitcher.Switched += OnBranchSwitcherSwitched;

        // The per-repository pull strategy replaces the default once read (LoadPullStrategyAsync).
        _ = LoadPullStrategyAsync();
    }
}

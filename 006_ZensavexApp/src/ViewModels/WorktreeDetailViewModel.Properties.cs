using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DomainInProgressOperation = Zensavex.Domain.Enums.InProgressOperation;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    public DiffSyntaxHighlighter DiffHighlighter { get; }

    public WorktreeNodeViewModel Node { get; }

    public SubmodulesPanelViewModel Submodules { get; }

    public BranchSwitcherViewModel BranchSwitcher { get; }

    /// <summary>
    /// Raised with the new branch name after the branch switcher has moved HEAD.
    /// </summary>
    public event EventHandler<string>? BranchSwitched;

    private void OnBranchSwitcherSwitched(object? sender, BranchSwitchResult result)
    {
        var stashNote = result.Stashed ? " Your changes are in the Stash tab." : string.Empty;
        var warning = result.Warning;
        if (warning is not null)
        {
            const string failedPrefix = "git switch failed:";
            // Ordinal prefix check with the marker removed; any other warning text is shown as it
            // stands. For example, "git switch failed: hook exited 1" becomes "hook exited 1.".
            var detail = (warning.StartsWith(failedPrefix, StringComparison.Ordinal)
                ? warning[failedPrefix.Length..]
                : warning).Trim();
            // Add a full stop only when there is text to end, so the stash note that follows reads
            // as a separate sentence.
            if (detail.Length > 0 && !detail.EndsWith('.'))
            {
                detail += ".";
            }
            var message = detail.Length > 0
                ? $"Switched to {result.Branch}, but git reported an error after the switch (a post-checkout hook?): {detail}{stashNote}"
                : $"Switched to {result.Branch}, but git reported an error after the switch (a post-checkout hook?).{stashNote}";
            // A warning stays up for 10 seconds; a plain success uses the default duration.
            Toasts?.Show(message, null, null, TimeSpan.FromSeconds(10));
        }
        else
        {
            Toasts?.Show(result.Stashed ? $"Switched to {result.Branch}.{stashNote}" : $"Switched to {result.Branch}", null, null, null);
        }
        // Reload before raising BranchSwitched, so handlers of the event see this pane already
        // refreshed for the new HEAD.
        ReloadAfterHeadMoved();
        BranchSwitched?.Invoke(this, result.Branch);
    }

    /// <summary>
    /// Refreshes everything that depends on HEAD: the branch's PR, the Git tab and
    /// whichever of History / Stash is currently showing.
    /// </summary>
    internal void ReloadAfterHeadMoved()
    {
        LoadBranchPrAsync();
        RequestGitTabReload();
        // History takes precedence, and only the visible one of History and Stash is reloaded; the
        // hidden tab is not refreshed here.
        if (IsHistoryTabSelected)
        {
            LoadHistoryAsync(false);
            return;
        }
        if (IsStashTabSelected)
        {
            LoadStashesAsync();
        }
    }

    public ObservableCollection<FileStatusRowViewModel> StatusRows { get; }

    public ObservableCollection<FileStatusRowViewModel> FilteredStatusRows { get; }

    public ObservableCollection<FileStatusRowViewModel> SelectedFiles { get; }

    public ObservableCollection<DiffLineViewModel> DiffLines { get; }

    public ObservableCollection<CommitListItemViewModel> HistoryRows { get; }

    public ObservableCollection<CommitListItemViewModel> FilteredHistoryRows { get; }

    public ObservableCollection<CommitGraphRowViewModel> GraphRows { get; }

    public ObservableCollection<StashItemViewModel> StashRows { get; }

    public ObservableCollection<DiffHunkActionViewModel> DiscardableHunks { get; }

    /// <summary>
    /// The hunks belong to the working-copy diff they were built from: only while that diff is the
    /// one on screen (not a PR's, a commit's or a stash's) are they offered.
    /// </summary>
    public bool HasDiscardableHunks =>
        DiscardableHunks.Count > 0 && EffectiveDiffDocument is { } shown && ReferenceEquals(shown, SelectedDiffDocument);

    public ObservableCollection<BlameLine> BlameLines { get; }

    public bool ShowCombinedDiffNote => IsCombinedChangesDiff && IsChangesTabAndNotDrillDown;

    public bool IsChangesTabSelected => SelectedTabIndex == 0;

    public bool IsHistoryTabSelected => SelectedTabIndex == 1;

    public bool IsStashTabSelected => SelectedTabIndex == 2;

    public bool IsReviewTabSelected => SelectedTabIndex == 3;

    public bool IsReviewTabAvailable => !Node.IsPrimary;

    public bool HasStatusRows => StatusRows.Count > 0;

    public string ChangedFilesLabel
    {
        get
        {
            if (StatusRows.Count != 1)
            {
                return $"{StatusRows.Count} UNCOMMITTED FILES";
            }

            return "1 UNCOMMITTED FILE";
        }
    }

    public string ReviewTabTooltip =>
        "Everything this workspace changed since it branched from "
        + (HasReviewBaseRef ? ReviewBaseRef : "the base branch")
        + " — commits plus uncommitted work";

    public bool? AllStagingState => FoldStagingState(FilteredStatusRows, r => r.StagingState);

    public bool? EffectiveAllStagingState => FoldStagingState(FilteredStatusRows, r => r.EffectiveStagingState);

    /// <summary>
    /// Folds the per-row staging states into the header checkbox state: true when every
    /// (non-conflicted) row is staged, false when none is, null when mixed. A row that is
    /// itself partially staged counts as both.
    /// </summary>
    private static bool? FoldStagingState(IEnumerable<FileStatusRowViewModel> rows, Func<FileStatusRowViewModel, bool?> state)
    {
        var anyStaged = false;
        var anyUnstaged = false;
        foreach (var row in rows)
        {
            // Conflicted rows are skipped entirely. With only conflicted rows, or none at all, the
            // result is false (unchecked) rather than null.
            if (row.IsUnmerged)
            {
                continue;
            }
            switch (state(row))
            {
                case true:
                    anyStaged = true;
                    break;
                case false:
                    anyUnstaged = true;
                    break;
                // A partially staged row (null) sets both flags, so a single such row already
                // makes the header mixed.
                default:
                    anyStaged = true;
                    anyUnstaged = true;
                    break;
            }
        }
        // Mixed is null; otherwise the value is true only when at least one row was staged and
        // none was unstaged.
        if (anyStaged && anyUnstaged)
        {
            return null;
        }
        return anyStaged;
    }

    public bool HasVisibleStatusRows => FilteredStatusRows.Count > 0;

    public bool ShowStatusLoadingPlaceholder => IsLoadingStatus && StatusRows.Count == 0;

    public bool IsSingleSelection => SelectedFiles.Count <= 1;

    public string DiscardMenuHeader
    {
        get
        {
            if (SelectedFiles.Count <= 1)
            {
                return "Discard changes…";
            }

            return $"Discard {SelectedFiles.Count} selected files…";
        }
    }

    public string StashMenuHeader
    {
        get
        {
            if (SelectedFiles.Count <= 1)
            {
                return "Stash changes";
            }

            return $"Stash {SelectedFiles.Count} selected files";
        }
    }

    /// <summary>
    /// Stashing is blocked while any row is conflicted, including rows outside the current filter
    /// or selection.
    /// </summary>
    public bool CanStashSelectedFiles => !StatusRows.Any(r => r.IsUnmerged) && RowsForRowAction().Count > 0;

    public bool HasNoHistoryRows
    {
        get
        {
            if (IsLoadingHistory)
            {
                return false;
            }

            // The empty-state check follows whichever view is active, so an empty graph with a
            // loaded list still counts as empty in graph mode.
            return IsGraphModeActive ? GraphRows.Count == 0 : HistoryRows.Count == 0;
        }
    }

    public string NoHistoryRowsMessage => HasHistoryFileScope ? "No commits touched this file." : "No commits found.";

    public bool HasNoStashRows => StashRows.Count == 0 && !IsLoadingStash;

    public ObservableCollection<IntegrationAccountListItem> PrAccounts { get; }

    public ObservableCollection<PrListItemViewModel> PullRequests { get; }

    public IReadOnlyList<PrFilter> PrFilterOptions { get; }

    public bool HasNoPrAccounts => PrAccounts.Count == 0;

    public Func<Task>? OpenIntegrationsAction { get; set; }

    public bool HasLivePr => BranchPr is { State: PullRequestState.Open or PullRequestState.Draft };

    public string BranchPrLabel => BranchPr is { } pr ? "#" + pr.ExternalId : string.Empty;

    public string BranchPrStateText => BranchPr?.State.ToString().ToLowerInvariant() ?? string.Empty;

    public string? BranchPrTooltip => BranchPr is { } pr ? pr.Title + " → " + pr.TargetBranch : null;

    internal Func<DateTime> UtcNow { get; set; }

    /// <summary>
    /// Handle of the latest branch-PR checks fetch, kept so the work started from LoadBranchPrAsync
    /// can be awaited; it is replaced on each new fetch and stays null until the first.
    /// </summary>
    internal Task? BranchPrChecksLoad { get; private set; }

    public bool HasBranchPrChecks => BranchPrChecks != default;

    public string BranchPrChecksGlyph => PrChecksPresentation.GlyphFor(BranchPrChecks);

    public string BranchPrChecksColorKey => PrChecksPresentation.ColorKeyFor(BranchPrChecks);

    public string BranchPrChecksTooltip => PrChecksPresentation.SummaryFor(BranchPrChecks);

    public ObservableCollection<PrChangedFileViewModel> PrChangedFiles { get; }

    public bool IsInPrDrillDown => SelectedPr is not null;

    public bool HasNoPrChangedFiles => PrChangedFiles.Count == 0 && !IsLoadingPrFiles;

    public bool IsChangesTabAndDrillDown => SelectedTabIndex == 0 && IsInPrDrillDown;

    public bool IsChangesTabAndNotDrillDown => SelectedTabIndex == 0 && !IsInPrDrillDown;

    public ObservableCollection<PrChangedFileViewModel> CommitChangedFiles { get; }

    public bool HasNoCommitChangedFiles =>
        CommitChangedFiles.Count == 0 && !IsLoadingCommitFiles && SelectedHistoryItem is not null;

    public ObservableCollection<ReviewFileRowViewModel> ReviewFiles { get; }

    public bool HasNoReviewFiles => ReviewFiles.Count == 0 && !IsLoadingReview;

    public bool CanActOnSelectedStash => SelectedStashItem is not null && !IsStashBusy && !IsLoadingStash;

    /// <summary>
    /// Header of the shared diff pane for whichever tab is showing.
    /// </summary>
    public string? EffectiveDiffHeader
    {
        get
        {
            if (IsReviewTabSelected)
            {
                return SelectedReviewFile?.FilePath;
            }
            if (IsStashTabSelected)
            {
                return !string.IsNullOrEmpty(SelectedStashItem?.Message)
                    ? SelectedStashItem?.Message
                    : SelectedStashItem?.Ref;
            }
            if (IsHistoryTabSelected)
            {
                return SelectedCommitFile?.FilePath;
            }
            // On the Changes tab a PR file in the drill-down takes precedence over the local file
            // selection.
            return SelectedPrFile?.FilePath ?? SelectedFile?.DisplayPath;
        }
    }

    public IReadOnlyList<DiffLineViewModel> EffectiveDiffLines
    {
        get
        {
            if (IsReviewTabSelected)
            {
                return _reviewDiffLines;
            }
            if (IsStashTabSelected)
            {
                return _stashDiffLines;
            }
            if (IsHistoryTabSelected)
            {
                return _commitDiffLines;
            }
            // The PR diff is used when it has lines, not based on IsInPrDrillDown, unlike
            // EffectiveDiffDocument below; the two can disagree while the PR diff is empty.
            if (_prDiffLines.Count > 0)
            {
                return _prDiffLines;
            }
            return DiffLines;
        }
    }

    public DiffDocument? EffectiveDiffDocument
    {
        get
        {
            if (IsReviewTabSelected)
            {
                return ReviewDiffDocument;
            }
            if (IsStashTabSelected)
            {
                return StashDiffDocument;
            }
            if (IsHistoryTabSelected)
            {
                return CommitDiffDocument;
            }
            return IsInPrDrillDown ? PrDiffDocument : SelectedDiffDocument;
        }
    }

    public event EventHandler<PrCheckoutResult>? PrCheckedOut;

    public event EventHandler<CreatePrRequestedEventArgs>? CreatePrRequested;

    public event EventHandler<string>? PrCreated;

    public Func<Task<PullRequestBaseChoice>>? PullRequestBaseResolver { get; set; }

    public event EventHandler<RewordRequest>? RewordRequested;

    public event EventHandler<CherryPickRequest>? CherryPickRequested;

    public bool HasHistoryFileScope => !string.IsNullOrEmpty(HistoryFileScope);

    public bool IsBlameVisible => !string.IsNullOrEmpty(BlameFilePath);

    public bool HasNoBlameLines => !IsLoadingBlame && BlameLines.Count == 0 && BlameError is null;

    public bool CanShowGraphToggle => IsGraphHistoryEnabled && !HasHistoryFileScope;

    public bool HasReviewBaseRef => !string.IsNullOrEmpty(ReviewBaseRef);

    public bool ShowPull => HasUpstream && BehindCount > 0;

    public bool ShowFetch => !ShowPull;

    public string PullBadge => $"↓{BehindCount}";

    public bool ShowPushBadge => HasUpstream && AheadCount > 0;

    public string PushBadge => $"↑{AheadCount}";

    public string PushLabel => HasUpstream ? "Push" : "Publish";

    [RelayCommand(CanExecute = nameof(CanPushPull))]
    private Task PushOrPublishAsync(CancellationToken ct)
    {
        if (!HasUpstream)
        {
            return PublishAsync(ct);
        }
        return PushAsync(ct);
    }

    public IReadOnlyList<PullStrategy> PullStrategyOptions { get; }

    internal bool IsPullStrategyPickerShown { get; set; }

    /// <summary>
    /// The strategy a pull actually uses: the picked one only while the picker is shown,
    /// otherwise the default strategy.
    /// </summary>
    private PullStrategy EffectivePullStrategy => IsPullStrategyPickerShown ? PullStrategy : default;

    public bool HasInProgressOperation => CurrentOperation != default;

    public string InProgressOperationLabel
    {
        get
        {
            var name = CurrentOperation switch
            {
                DomainInProgressOperation.Merge => "Merge",
                DomainInProgressOperation.Rebase => "Rebase",
                DomainInProgressOperation.InteractiveRebase => "Interactive rebase",
                DomainInProgressOperation.CherryPick => "Cherry-pick",
                DomainInProgressOperation.Revert => "Revert",
                _ => string.Empty,
            };
            if (name.Length == 0)
            {
                return string.Empty;
            }
            // A zero or negative count gives the plain label. For example, 1 gives "Merge in
            // progress: 1 conflicted file" and 3 gives "... 3 conflicted files".
            if (InProgressConflictCount <= 0)
            {
                return name + " in progress";
            }
            return $"{name} in progress: {InProgressConflictCount} conflicted file{(InProgressConflictCount == 1 ? "" : "s")}";
        }
    }

    public event EventHandler? OpenResolverRequested;

    public bool AiAvailable { get; }

    public ObservableCollection<CoauthorEntryViewModel> Coauthors { get; }

    public ObservableCollection<CoauthorEntryViewModel> ContributorCandidates { get; }

    public bool HasCoauthors => Coauthors.Count > 0;

    public bool HasContributorCandidates => ContributorCandidates.Count > 0;

    [RelayCommand]
    private void AddCoauthor()
    {
        CoauthorError = null;
        var typed = (CoauthorInput ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            // Nothing typed — the button is a no-op rather than an error.
            return;
        }
        if (!CoauthorEntryViewModel.TryParse(typed, out var entry, out var error))
        {
            // Keep the text for correction.
            CoauthorError = error;
            return;
        }
        AddCoauthorEntry(entry!);
        CoauthorInput = string.Empty;
    }

    [RelayCommand]
    private void RemoveCoauthor(CoauthorEntryViewModel entry)
    {
        if (entry is null)
        {
            return;
        }
        Coauthors.Remove(entry);
    }

    /// <summary>
    /// Loads <see cref="ContributorCandidates"/> from the service — runs on combo-box open.
    /// A no-op while already loaded or loading, so (re)opening the dropdown
    /// doesn't re-fetch.
    /// </summary>
    [RelayCommand]
    private async Task LoadContributorsAsync()
    {
        // An empty result from the service leaves the list empty, so the next open tries the fetch
        // again.
        if (IsLoadingContributors || ContributorCandidates.Count > 0)
        {
            return;
        }
        IsLoadingContributors = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var rows = await service.GetContributorsAsync(Node.Id);
            // Rows that fail to parse are dropped silently rather than shown as broken entries.
            ContributorCandidates.Clear();
            foreach (var row in rows)
            {
                if (CoauthorEntryViewModel.TryParse(row, out var entry, out _))
                {
                    ContributorCandidates.Add(entry!);
                }
            }
        }
        catch
        {
            // Non-fatal — the combo just shows whatever it had.
        }
        finally
        {
            IsLoadingContributors = false;
        }
    }

    [RelayCommand]
    private void AddCoauthorFromContributor(CoauthorEntryViewModel entry)
    {
        if (entry is null)
        {
            return;
        }
        AddCoauthorEntry(entry);
    }

    private void AddCoauthorEntry(CoauthorEntryViewModel entry)
    {
        // Name and email are both compared ignoring case, so the same person typed with different
        // casing is added only once.
        if (Coauthors.Any(c => string.Equals(c.Name, entry.Name, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(c.Email, entry.Email, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        Coauthors.Add(entry);
    }

    public string SyncPrimaryText
    {
        get
        {
            if (!HasUpstream)
            {
                return "Publish branch";
            }

            if (BehindCount > 0)
            {
                return "Pull origin";
            }

            if (AheadCount > 0)
            {
                return "Push origin";
            }

            return "Fetch origin";
        }
    }

    public string SyncSecondaryText
    {
        get
        {
            if (!HasUpstream)
            {
                return "No upstream";
            }

            if (BehindCount > 0)
            {
                return $"{BehindCount}↓";
            }

            if (AheadCount > 0)
            {
                return $"{AheadCount}↑";
            }

            // Up to date — fall through to "last fetched N ago" (we know the branch is
            // tracking, so the FetchedAt age is the meaningful status to show here).
            if (!LastFetchedAt.HasValue)
            {
                return "Never fetched";
            }

            // The age is measured with DateTimeOffset.UtcNow rather than the UtcNow clock
            // property, so it is not affected when that property is replaced.
            return "Last fetched " + FormatRelative(DateTimeOffset.UtcNow - LastFetchedAt.Value);
        }
    }

    public bool IsSyncing => IsPushing || IsPulling || IsFetching;

    private static string FormatRelative(TimeSpan delta)
    {
        // Each unit is truncated, not rounded. For example, 119 minutes shows "1h ago" and 36
        // hours shows "1d ago"; a negative age shows "just now".
        if (delta.TotalSeconds < 60)
        {
            return "just now";
        }
        if (delta.TotalMinutes < 60)
        {
            return $"{(int)delta.TotalMinutes}m ago";
        }
        if (delta.TotalHours < 24)
        {
            return $"{(int)delta.TotalHours}h ago";
        }
        return $"{(int)delta.TotalDays}d ago";
    }

    /// <summary>
    /// Raised when the user has successfully deleted this worktree.
    /// </summary>
    public event EventHandler? WorktreeDeleted;

    /// <summary>
    /// Raised when the user chooses Select All in a diff pane's context menu. The diff
    /// panes live in the View, so the ViewModel asks the View to perform the selection.
    /// </summary>
    public event EventHandler? SelectAllChangesRequested;

    [RelayCommand]
    private void SelectAllChanges()
    {
        SelectAllChangesRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates <see cref="SelectedFiles"/> with the rows the Changes list is
    /// currently showing as selected and raises the property changes that
    /// drive the dynamic menu header and the visibility of multi-select
    /// actions.
    /// </summary>
    internal void SetSelectedFiles(IEnumerable<FileStatusRowViewModel> rows)
    {
        SelectedFiles.Clear();
        foreach (var row in rows)
        {
            SelectedFiles.Add(row);
        }
        // SelectedFiles is filled item by item, so these derived properties are raised here once
        // the whole selection is in place.
        OnPropertyChanged(nameof(IsSingleSelection));
        OnPropertyChanged(nameof(DiscardMenuHeader));
        OnPropertyChanged(nameof(StashMenuHeader));
        OnPropertyChanged(nameof(CanStashSelectedFiles));
    }

    /// <summary>
    /// Rows the per-row menu actions (Stash/Discard) should target. When rows are
    /// selected the action fans out across that selection; otherwise it only
    /// affects the current row.
    /// </summary>
    private List<FileStatusRowViewModel> RowsForRowAction()
    {
        if (SelectedFiles.Count > 0)
        {
            // A copy is returned, so changing the selection while an action runs does not alter
            // the rows it works on.
            return SelectedFiles.ToList();
        }
        // With neither a selection nor a current row the list is empty, which also makes
        // CanStashSelectedFiles false.
        return SelectedFile is { } row ? new List<FileStatusRowViewModel> { row } : new List<FileStatusRowViewModel>();
    }

    /// <summary>
    /// Fire-and-forget load of the per-repo default pull strategy. Overrides the
    /// constructor's starting point with whatever the user last picked.
    /// </summary>
    private async Task LoadPullStrategyAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var str = await settings.GetAsync(SettingsKeys.PullStrategyFor(Node.RepositoryId));
            // A missing or unknown stored value fails TryParse, so the strategy set by the
            // constructor is kept.
            if (Enum.TryParse<PullStrategy>(str, ignoreCase: true, out var parsed))
            {
                // Don't fire SaveAsync on load (we're reading, not writing). The
                // auto-save handler persists on actual user action.
                PullStrategy = parsed;
            }
        }
        catch
        {
            // Falls back to the constructor default.
        }
        finally
        {
            // Set even when loading fails, so a later change of strategy by the user is still
            // persisted rather than skipped.
            _pullStrategyLoaded = true;
        }
    }

    private async Task PersistPullStrategyAsync(PullStrategy value)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetAsync(SettingsKeys.PullStrategyFor(Node.RepositoryId), value.ToString());
        }
        catch
        {
            // Non-fatal — just won't persist for this session.
        }
    }

    /// <summary>
    /// Pre-fills the commit editor with the last commit's message for amending,
    /// so the typical amend ("add a file, keep the message") is one click. The
    /// prefilled text is user-editable. A failed lookup (e.g. an unborn HEAD)
    /// just leaves the editor empty.
    /// </summary>
    private async Task PrefillAmendMessageAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var full = await service.GetLastCommitMessageAsync(Node.Id);
            ApplyCommitMessage(full);
        }
        catch
        {
            // Non-fatal — the editor just stays empty.
        }
    }

    /// <summary>
    /// Splits a commit message the way <c>git</c> does — the first line is the
    /// summary, the remainder (with the blank separator line skipped) the description.
    /// </summary>
    private void ApplyCommitMessage(string? msg)
    {
        if (string.IsNullOrEmpty(msg))
        {
            return;
        }
        // Normalising CRLF to LF first means the split and the trims work the same on messages
        // written on Windows.
        var normalized = msg.Replace("\r\n", "\n").TrimEnd('\n');
        var lineBreak = normalized.IndexOf('\n');
        if (lineBreak < 0)
        {
            CommitSummary = normalized;
            CommitDescription = string.Empty;
            return;
        }
        // The summary is trimmed on both sides, but the description keeps its trailing spaces and
        // only loses leading blank lines. For example, "Fix\r\n\r\nBody\n" gives the summary "Fix"
        // and the description "Body".
        CommitSummary = normalized[..lineBreak].Trim();
        CommitDescription = normalized[(lineBreak + 1)..].TrimStart('\n');
    }

    [RelayCommand]
    private async Task OpenIntegrationsAsync()
    {
        if (OpenIntegrationsAction is not null)
        {
            await OpenIntegrationsAction();
        }
        // The accounts are reloaded even when no integrations action is set, so a binding made
        // elsewhere still shows up.
        await LoadPrAccountsAndPrsAsync();
    }

    [RelayCommand]
    private async Task LoadPrAccountsAndPrsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var accountService = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();

        // The repo's already-bound accounts, for the PRs panel account picker
        // and the create dialog.
        var accounts = await accountService.ListForRepositoryAsync(Node.RepositoryId);

        var previousSelection = SelectedPrAccount?.Id;

        PrAccounts.Clear();
        foreach (var acct in accounts)
        {
            PrAccounts.Add(acct);
        }

        // Keep the account the user had picked if it is still bound after the refresh; if it is
        // gone, or nothing was picked, fall back to the first account, or to null when none are
        // bound.
        SelectedPrAccount = previousSelection.HasValue
            ? PrAccounts.FirstOrDefault(a => a.Id == previousSelection) ?? PrAccounts.FirstOrDefault()
            : PrAccounts.FirstOrDefault();

        OnPropertyChanged(nameof(HasNoPrAccounts));

        if (CreatePrNeedsAccount && PrAccounts.Count > 0)
        {
            // The account was just bound; drop the no-account message so the next
            // click proceeds to the create dialog.
            CreatePrMessage = null;
            CreatePrIsError = false;
            CreatePrNeedsAccount = false;
        }
        else if (CreatePrNeedsAccount)
        {
            // Still account-less — refresh the message to match what's actually bound.
            var msg = await BuildNoAccountMessageAsync();
            // Checked again after the await, because the account may have been bound while the
            // message was being built; without this a stale no-account message would come back.
            if (CreatePrNeedsAccount)
            {
                CreatePrMessage = msg;
            }
        }

        // PRs are only listed when an account is bound; with none, the branch PR is not refreshed
        // here either.
        if (PrAccounts.Count > 0)
        {
            await LoadPrsAsync();
        }
    }

    private async Task LoadPrsAsync()
    {
        // The current branch's own PR — resolved independently of the account
        // picker / active filter.
        await LoadBranchPrAsync();

        if (SelectedPrAccount is null)
        {
            return;
        }
        IsLoadingPrs = true;
        PrListError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var prService = scope.ServiceProvider.GetRequiredService<IPrService>();
            var prs = await prService.ListAsync(Node.RepositoryId, SelectedPrFilter);
            PullRequests.Clear();
            foreach (var pr in prs)
            {
                PullRequests.Add(new PrListItemViewModel(pr));
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; the rows already cleared before the failure
            // stay cleared.
            PrListError = ex.Message;
        }
        finally
        {
            IsLoadingPrs = false;
        }

        // Merge each listed PR's check verdict in after the list renders, without blocking.
        var rows = PullRequests.ToList();
        LoadPrChecksAsync(rows);
    }

    internal async Task LoadBranchPrAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Prefer the worktree's *current* checked-out branch over the creation-time
            // Node.BranchName. Falls back to the Node's only when git can't resolve a
            // branch (detached HEAD, missing worktree on disk).
            string? branch = null;
            try
            {
                var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                branch = await worktreeService.GetCurrentBranchAsync(Node.Id);
            }
            catch
            {
                // Detached HEAD / missing worktree — fall back to the Node's branch.
            }
            // The fallback also covers a lookup that returns null without throwing, not only one
            // that throws.
            branch ??= Node.BranchName;
            _liveHeadBranch = branch;
            // Only the primary workspace can be "on the default branch". The default
            // branch is resolved once per view model and compared against the current
            // HEAD, so switching branches needs no re-resolve.
            if (Node.IsPrimary)
            {
                // The default branch is looked up at most once per view model; after that only the
                // cheap comparison below runs on each reload.
                if (!_repoDefaultBranchResolved)
                {
                    _repoDefaultBranch = await ResolveDefaultBranchAsync();
                    _repoDefaultBranchResolved = true;
                }
                // Ordinal comparison, so a branch whose name differs only in letter case does not
                // count as the default branch; a null or empty HEAD is never on the default
                // branch.
                IsHeadOnDefaultBranch = branch is { Length: > 0 } head
                    && string.Equals(head, _repoDefaultBranch, StringComparison.Ordinal);
            }
            // With no branch name there is nothing to match against, so any PR from an earlier
            // branch is cleared instead of being left showing.
            if (string.IsNullOrWhiteSpace(branch))
            {
                BranchPr = null;
                return;
            }
            var props = scope.ServiceProvider.GetRequiredService<IWorkspacePropertiesService>();
            var pr = await props.FindPrForBranchAsync(Node.RepositoryId, branch);
            BranchPr = pr;
            // Fire the verdict fetch when the PR lands, throttled so repeated reloads
            // don't re-fetch.
            if (pr is not null && (UtcNow() - _lastBranchPrChecksFetchUtc) >= MinBranchPrChecksInterval)
            {
                // Stamp the time before the fetch starts, so a reload arriving while it is still
                // running falls inside the interval and does not start a second fetch.
                _lastBranchPrChecksFetchUtc = UtcNow();
                var prId = pr.Id;
                // The sequence number goes up on every fetch, so each call gets a value above
                // every earlier one and the result of an older fetch can be told apart from the
                // newest.
                BranchPrChecksLoad = LoadBranchPrChecksAsync(prId, ++_branchPrChecksLoadSequence);
            }
        }
        catch
        {
            // Best-effort: a missing/failed lookup just means "no PR".
        }
    }
}

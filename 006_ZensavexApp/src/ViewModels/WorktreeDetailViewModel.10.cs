/*
 * Holds the worktree detail view model's bindable state and commands for commits, staging,
 * stashes, history, blame, co-authors and pull requests. Generated change hooks keep dependent
 * state in step: picking a graph row sets the history item, editing the summary re-checks the
 * commit command, and busy flags re-check the network commands. Choosing a file clears blame and
 * PR diff lines before its diff loads. Many git-changing commands run through RunActionAsync with
 * a label and a cancellable delegate, and refreshes through RefreshStatusAsync keep the file list
 * in line with the repository. The pull strategy is saved only after _pullStrategyLoaded is set,
 * so the value read from config is not written back.
 */
using Avalonia.Threading;
using Zensavex.App.Infrastructure;
using Zensavex.App.Services.Local;
using Zensavex.Application.Interfaces.Git;
using Zensavex.Application.Interfaces.Github;
using Zensavex.Application.Interfaces.Local;
using Zensavex.Domain.Entities.Git;
using Zensavex.Domain.Enums;
using Zensavex.Integrations.Git;
using Zensavex.Integrations.Github;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Index into GraphRows chosen in the commit graph; any value outside the list, such as -1,
    /// clears SelectedHistoryItem instead of throwing.
    /// </summary>
    [ObservableProperty]
    private int _selectedGraphIndex;

    partial void OnSelectedGraphIndexChanged(int value)
    {
        // Both ends are guarded, so an empty graph (Count 0) or an index past the end is safe; for
        // example, index 5 with 5 rows clears the selection.
        if (value < 0 || value >= GraphRows.Count)
        {
            SelectedHistoryItem = null;
            return;
        }

        // The row's Commit becomes SelectedHistoryItem, so the graph selection and the history
        // selection point at the same commit.
        SelectedHistoryItem = GraphRows[value].Commit;
    }

    [ObservableProperty]
    private string _commitSummary = string.Empty;

    /// <summary>
    /// CanCommit reads CommitSummary, so every edit must re-query the command; without this the
    /// Commit button would stay disabled after typing a summary, or stay enabled after clearing it.
    /// </summary>
    partial void OnCommitSummaryChanged(string value) => CommitCommand.NotifyCanExecuteChanged();

    [ObservableProperty]
    private string _commitDescription = string.Empty;

    [ObservableProperty]
    private bool _isAmending;

    /// <summary>
    /// Turning amend on fills the message from the last commit; turning it off wipes both message
    /// fields, so any text typed while amending is discarded as well.
    /// </summary>
    partial void OnIsAmendingChanged(bool value)
    {
        CommitCommand.NotifyCanExecuteChanged();

        if (value)
        {
            // Not awaited, because the change hook is synchronous; the prefill lands in the
            // message fields later.
            _ = PrefillAmendMessageAsync();
        }
        else
        {
            CommitSummary = string.Empty;
            CommitDescription = string.Empty;
        }
    }

    [ObservableProperty]
    private bool _isCommitting;

    /// <summary>
    /// Each busy flag goes through NotifyNetworkCanExecuteChanged, so the commands guarded by the
    /// network predicates re-check their availability whenever any of these flags flips.
    /// </summary>
    partial void OnIsCommittingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    [ObservableProperty]
    private bool _isPushing;

    partial void OnIsPushingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    [ObservableProperty]
    private bool _isPulling;

    partial void OnIsPullingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    [ObservableProperty]
    private bool _isFetching;

    partial void OnIsFetchingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    /// <summary>
    /// Defaults to rebasing with auto-stash until the stored setting has been read.
    /// </summary>
    [ObservableProperty]
    private PullStrategy _pullStrategy = PullStrategy.RebaseWithAutoStash;

    // Set once after the initial worktrees-list load finishes so we don't write back
    // the value we just read from config.
    private bool _pullStrategyLoaded;
    private bool _foldersLoaded;

    partial void OnPullStrategyChanged(PullStrategy value)
    {
        // Changes made while the saved value is still being loaded are ignored, so reading config
        // does not trigger a write of the same value.
        if (!_pullStrategyLoaded)
        {
            return;
        }

        // Not awaited, because the hook is synchronous; the UI does not wait for the write to
        // finish.
        _ = PersistPullStrategyAsync(value);
    }

    /// <summary>
    /// Every PullStrategy member, in declaration order, for binding to a selector.
    /// </summary>
    public IReadOnlyList<PullStrategy> PullStrategyOptions { get; } =
        Enum.GetValues<PullStrategy>();

    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private bool _isLoadingDiff;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _isConflict;

    [ObservableProperty]
    private string _conflictMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _selectedDiff = string.Empty;

    [ObservableProperty]
    private FileStatusRowViewModel? _selectedFile;

    /// <summary>
    /// Any file change resets blame and drops cached PR diff lines before the effective diff
    /// properties are re-raised, so the diff pane never keeps the previous file's blame or a PR
    /// diff.
    /// </summary>
    partial void OnSelectedFileChanged(FileStatusRowViewModel? value)
    {
        // Whether the selected files can be stashed depends on the selection, so that property is
        // re-raised here.
        OnPropertyChanged(nameof(CanStashSelectedFiles));
        ClearBlame();
        _prDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        OnPropertyChanged(nameof(EffectiveDiffHeader));
        if (value is not null)
        {
            // Loads the new file's diff without awaiting; LoadDiffAsyncCore can skip reassigning
            // the document when _lastDiffKey already matches.
            _ = LoadDiffAsyncCore(value);
        }
        else
        {
            // With no file selected, every diff artifact is reset. Clearing _lastDiffKey makes the
            // next selection of the same file reload instead of being skipped as unchanged.
            SelectedDiff = string.Empty;
            DiffLines.Clear();
            SelectedDiffDocument = null;
            IsLoadingDiff = false;
            IsCombinedChangesDiff = false;
            _lastDiffKey = null;
            // Raised again after DiffLines is emptied, so bindings see the cleared list.
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
    }

    // Long-form PR diff (gh pr diff N raw, before classification). Populated by
    // LoadReviewAsync so EffectiveDiffLines can render real diff text while the
    // PR view is active. Cleared whenever the PR view exits or a different
    // worktree file is selected.
    private readonly List<DiffClassifier.DiffLine> _prDiffLines = [];

    // String representation of the last text routed into a DiffDocument for this
    // file, including whether it was a commit diff. Used to skip reassigning the
    // document when LoadDiffAsyncCore is called with the same data twice (common
    // scenario: HistoryView enter -> WorktreeView button click both call refresh).
    private string? _lastDiffKey;

    /// <summary>
    /// Fixed order of the refresh modes offered in the selector, with Auto first.
    /// </summary>
    public IReadOnlyList<RefreshMode> RefreshModeOptions { get; } =
        [
            RefreshMode.Auto,
            RefreshMode.PollingOnly,
            RefreshMode.WatcherOnly,
            RefreshMode.Off,
        ];

    /// <summary>
    /// IDE targets offered in the selector, in this order.
    /// </summary>
    public IReadOnlyList<IdeTarget> IdeTargetOptions { get; } =
        [
            IdeTarget.VisualStudio,
            IdeTarget.Rider,
            IdeTarget.VsCode,
        ];

    /// <summary>
    /// Pushes when the current branch already tracks an upstream and publishes it otherwise; both
    /// paths share CanPushPull, so the button is enabled and disabled the same way for either.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPushPull))]
    private Task PushOrPublishAsync(CancellationToken cancellationToken)
        => CurrentBranchHasUpstream ? PushAsync(cancellationToken) : PublishAsync(cancellationToken);

    [RelayCommand]
    private void AddCoauthor()
    {
        // Even a blank entry gets its label from CoauthorDisplayFormatter, so new rows and filled
        // rows are labelled the same way.
        CoauthorEntryViewModel entry = new();
        entry.DisplayName = CoauthorDisplayFormatter.Format(entry.Name, entry.Email);

        Coauthors.Add(entry);
    }

    [RelayCommand]
    private void RemoveCoauthor(CoauthorEntryViewModel? entry)
    {
        // A null argument, from a call made without a row, is ignored.
        if (entry is not null)
        {
            Coauthors.Remove(entry);
        }
    }

    [RelayCommand]
    private async Task LoadContributorsAsync()
    {
        // A reader is created on each call for the current SelectedWorktreePath, so a change of
        // worktree between calls is picked up.
        IGitLogReader logReader = _gitLogReaderFactory.Create(SelectedWorktreePath);
        IReadOnlyList<RepoContributor> contributors =
            await logReader.GetRepoContributorsAsync(limit: 200);

        // Only non-header items are replaced: header rows stay in Contributors, and the fresh list
        // of up to 200 contributors is appended after them. The list is materialized first because
        // removing items from the collection while enumerating it would throw.
        IList<RepoContributor> existingAutoFill =
            Contributors.Where(contributor => contributor.IsHeader is false).ToList();

        foreach (RepoContributor stale in existingAutoFill)
        {
            Contributors.Remove(stale);
        }

        foreach (RepoContributor contributor in contributors)
        {
            Contributors.Add(contributor);
        }

        // Runs after the list is rebuilt, so auto-fill sees the new contributors.
        AutoFillCoauthorsFromContributors();
    }

    private void AutoFillCoauthorsFromContributors()
    {
        // No auto-fill happens when only author trailers are stored or when no worktree is
        // selected.
        if (StoreAuthorOnlyTrailers || string.IsNullOrWhiteSpace(SelectedWorktreePath))
        {
            return;
        }

        // Co-authors that already exist, including ones the user typed, are never overwritten.
        if (Coauthors.Count > 0)
        {
            return;
        }

        // Candidates are trimmed and kept only when both name and email are non-blank, and ToList
        // fixes their order for the loop below. For example, " Ann " with "a@x" becomes "Ann" with
        // "a@x", while "Bob" with a blank email is dropped.
        IEnumerable<(string name, string email)> candidates = Contributors
            .Where(item => !item.IsHeader)
            .Select(item => (Name: item.Name.Trim(), Email: item.Email.Trim()))
            .Where(item =>
                !string.IsNullOrWhiteSpace(item.Name)
                && !string.IsNullOrWhiteSpace(item.Email))
            .ToList();

        // CoauthorMatcher decides how many candidates to add; a result of zero leaves Coauthors
        // empty.
        int matched = CoauthorMatcher.AutoFillCountFor(candidates);

        if (matched == 0)
        {
            return;
        }

        CoauthorEntryViewModel seed = new();
        Coauthors.Add(seed);

        // Replace the placeholder seed with `matched` synthesized entries; the user can still
        // edit each one or remove them via the per-row Remove button.
        Coauthors.Remove(seed);

        // Candidates are taken in list order until `matched` entries have been added. If matched
        // is 3 and there are 5 candidates, the first 3 become co-authors; if there are only 2,
        // both are added.
        int added = 0;
        foreach ((string name, string email) in candidates)
        {
            if (added >= matched)
            {
                break;
            }

            CoauthorEntryViewModel entry = new() { Name = name, Email = email };
            entry.DisplayName = CoauthorDisplayFormatter.Format(entry.Name, entry.Email);
            Coauthors.Add(entry);
            added += 1;
        }
    }

    [RelayCommand]
    private void AddCoauthorFromContributor(CoauthorEntryViewModel? contributorEntry)
    {
        if (contributorEntry is null)
        {
            return;
        }

        // Trimmed values are both compared and stored, so leading or trailing spaces neither slip
        // past the duplicate check nor end up in the entry.
        string trimmedName = contributorEntry.Name.Trim();
        string trimmedEmail = contributorEntry.Email.Trim();

        // Nothing is added when any existing co-author has the same name or the same email,
        // ignoring case. A blank name or email never counts as a match, so two entries with empty
        // emails but different names are both allowed.
        foreach (CoauthorEntryViewModel existing in Coauthors)
        {
            bool nameMatches = !string.IsNullOrWhiteSpace(trimmedName)
                && string.Equals(
                    existing.Name.Trim(),
                    trimmedName,
                    StringComparison.OrdinalIgnoreCase);

            bool emailMatches = !string.IsNullOrWhiteSpace(trimmedEmail)
                && string.Equals(
                    existing.Email.Trim(),
                    trimmedEmail,
                    StringComparison.OrdinalIgnoreCase);

            if (nameMatches || emailMatches)
            {
                return;
            }
        }

        CoauthorEntryViewModel entry = new()
        {
            Name = trimmedName,
            Email = trimmedEmail,
        };

        entry.DisplayName = CoauthorDisplayFormatter.Format(entry.Name, entry.Email);
        Coauthors.Add(entry);
    }

    [RelayCommand]
    private void SelectAllChanges()
    {
        // Uses the selected filter group's files when a group is selected, and every status file
        // otherwise.
        IReadOnlyList<FileStatusRowViewModel>? groupFiles = SelectedStatusFilterItem?.GroupFiles;
        IEnumerable<FileStatusRowViewModel>? source = groupFiles ?? StatusFiles.AsEnumerable();

        List<string> keys = [];
        source.ForEach(row => keys.Add(row.FilePath));

        // The flag is raised so reactions that check _suppressFilterChange skip this programmatic
        // filter update; the finally block lowers it again even if SetVisibleFilter throws.
        _suppressFilterChange = true;

        try
        {
            SetVisibleFilter(ChangesGroupKey, keys);
        }
        finally
        {
            _suppressFilterChange = false;
        }
    }

    [RelayCommand]
    private async Task OpenIntegrationsAsync()
        => await Messenger.SendAsync(new NavigateToIntegrationDetailsMessage(SelectedWorktreePath));

    [RelayCommand]
    private async Task LoadPrAccountsAndPrsAsync()
    {
        // Awaited in order, so the PR list is loaded only after account loading has completed.
        await LoadPrAccountsAsync();
        await LoadPrListAsync();
    }

    [RelayCommand]
    private async Task OpenBranchPrUrlAsync()
    {
        // With no BranchPrUrl, nothing is opened.
        if (BranchPrUrl is null)
        {
            return;
        }

        await _browserService.OpenAsync(BranchPrUrl, $"PR for {CurrentBranch}");
    }

    [RelayCommand]
    private Task SyncPrsAsync() => LoadPrListAsync();

    [RelayCommand]
    private async Task CreatePrAsync()
    {
        // The layout mode is normalized before it is sent, so the create-PR view receives the
        // normalized value.
        string layoutMode = NormalizeLayoutMode(LayoutMode);

        await Messenger.SendAsync(
            new NavigateToCreatePullRequestMessage(SelectedWorktreePath!, layoutMode));
    }

    [RelayCommand]
    private void BackFromPr()
    {
        // Leaving the PR view clears its diff lines and re-raises the effective diff properties,
        // so the worktree file's diff shows again.
        SelectedPr = null;
        _prDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        OnPropertyChanged(nameof(EffectiveDiffHeader));
    }

    [RelayCommand]
    private async void ShowFileHistory(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // Surrounding double quotes are stripped, so a quoted path maps to the real file.
        filePath = filePath.Trim('"');
        // _isFileHistoryScoped is true only while this load runs; the finally block resets it and
        // IsLoadingHistory even when the log read throws.
        _isFileHistoryScoped = true;

        try
        {
            IsLoadingHistory = true;
            // Paging restarts at zero for the new file scope.
            _historyPageSkip = 0;
            HasMoreHistory = true;
            HistoryFileScope = filePath;

            IGitLogReader logReader = _gitLogReaderFactory.Create(SelectedWorktreePath);

            IReadOnlyList<CommitInfo> fileCommits = await logReader.GetFileHistoryAsync(
                filePath,
                HistoryPageSize);

            // Duplicate commits are removed with the CommitInfo comparer before counting, so the
            // skip offset counts distinct commits.
            List<CommitInfo> commitList = [.. fileCommits.Distinct(new RecentCommitsViewModel.CommitInfoEqualityComparer())];

            _historyPageSkip = commitList.Count;
            // A full page means more commits may exist. For example, with a page size of 50, 50
            // results keep "load more" available and 49 turn it off.
            HasMoreHistory = commitList.Count >= HistoryPageSize;

            // Cleared only after the read succeeds, so a failed read leaves the old list in place.
            HistoryCommits.Clear();

            IReadOnlyList<RecentCommitsViewModel> commits = await RecentCommitsViewModel.CreatePageAsync(
                commitList,
                _ => _,
                logReader.GetFullMessageAsync);

            commits.ForEach(commit => HistoryCommits.Add(commit));

            // The first commit in the file's history is preselected when there is one; an empty
            // result leaves the previous selection as it was.
            if (HistoryCommits.Count > 0)
            {
                SelectedHistoryItem = HistoryCommits[0];
            }
        }
        finally
        {
            _isFileHistoryScoped = false;
            IsLoadingHistory = false;
        }
    }

    /// <summary>
    /// Dropping the file scope reloads the unscoped recent commits without awaiting.
    /// </summary>
    [RelayCommand]
    private void ClearHistoryFileScope() => _ = LoadRecentCommitsAsync();

    [RelayCommand]
    private async void ShowBlame(string? filePath)
    {
        // Needs both a file path and a selected worktree, because blame is read through a reader
        // created for that worktree.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(SelectedWorktreePath))
        {
            return;
        }

        filePath = filePath.Trim('"');

        IsLoadingBlame = true;

        try
        {
            IGitLogReader logReader = _gitLogReaderFactory.Create(SelectedWorktreePath);
            // The blame state changes only if the read succeeds; on failure the earlier blame view
            // is kept, and the finally block clears the loading flag.
            BlameLines = await logReader.GetBlameAsync(filePath);
            BlameTitle = $"Blame: {filePath}";
            IsBlameMode = true;
            IsLoadingBlame = false;
            IsHistoryLoaded = true;
        }
        finally
        {
            IsLoadingBlame = false;
        }
    }

    [RelayCommand]
    private void ClearBlame()
    {
        IsBlameMode = false;
        BlameLines = [];
        BlameTitle = string.Empty;
    }

    [RelayCommand]
    private void CherryPickCommit(string? commitSha)
    {
        if (string.IsNullOrWhiteSpace(SelectedWorktreePath) || string.IsNullOrWhiteSpace(commitSha))
        {
            return;
        }

        // Runs through RunActionAsync without awaiting; the cancellation token that RunActionAsync
        // supplies is not passed on to the cherry-pick.
        _ = RunActionAsync("Cherry-pick", _ => _gitService.CherryPickAsync(SelectedWorktreePath, commitSha));
    }

    [RelayCommand]
    private async Task CheckoutPrFromTab(PrListItemViewModel? pr)
    {
        if (pr is null || string.IsNullOrWhiteSpace(SelectedWorktreePath))
        {
            return;
        }

        // Match the legacy Settings flow: always checkout locked → synchronous switch
        // + reload, no confirmation. BranchDishEngine handles the actual gh pr checkout.
        CheckoutPullRequestDishOptions dishOptions =
            CheckoutPullRequestDishBuilder.BuildOptions(
                SelectedWorktreePath!,
                pr.Number,
                pr.Url);

        // Reports the checkout result under this label, then refreshes status so the file list
        // matches the checked-out branch.
        await DishCommandHelper.RunAndReportAsync("Pull Request Checkout", dishEngine, dishOptions);
        await RefreshStatusAsync();
    }

    [RelayCommand]
    private Task LoadReviewAsync()
    {
        if (SelectedPr is null)
        {
            return Task.CompletedTask;
        }

        // The status text is set first. The load then runs without being awaited and the command
        // completes at once, so the command never shows as running while the PR diff loads.
        StatusMessage = $"Loading PR #{SelectedPr.Number}…";

        // All PR fields are passed as values now, so a later change of SelectedPr does not alter
        // this load.
        _ = LoadPrDiffAsCommitFilesAsync(
            SelectedPr.Number,
            SelectedPr.Title,
            SelectedPr.Author,
            SelectedPr.CreatedAt,
            SelectedPr.State,
            SelectedPr.Url,
            SelectedPr.BaseBranch,
            SelectedPr.HeadBranch,
            SelectedPr.Body);

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task LoadMoreHistoryAsync() => LoadRecentCommitsAsync(loadMore: true);

    /// <summary>
    /// Enabled by CanUndoLastCommit; the undo receives the cancellation token from RunActionAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoLastCommit))]
    private Task UndoLastCommitAsync()
        => RunActionAsync("Undo", async ct => await _gitCommitService.UndoLastCommitAsync(SelectedWorktreePath, ct));

    /// <summary>
    /// Applies the stash at SelectedStashIndex and keeps it; the pop command below passes true so
    /// the stash is also removed. The index must lie within Stashes when either command runs.
    /// </summary>
    [RelayCommand]
    private Task ApplyStashAsync()
        => RunActionAsync("Apply stash", async ct => await _gitStashService.ApplyStashAsync(SelectedWorktreePath, Stashes[SelectedStashIndex].Ref, false, ct));

    [RelayCommand]
    private Task PopStashAsync()
        => RunActionAsync("Pop stash", async ct => await _gitStashService.ApplyStashAsync(SelectedWorktreePath, Stashes[SelectedStashIndex].Ref, true, ct));

    [RelayCommand]
    private Task DropStashAsync()
        => RunActionAsync("Drop stash", async ct => await _gitStashService.DropStashAsync(SelectedWorktreePath, Stashes[SelectedStashIndex].Ref, ct));

    [RelayCommand]
    private Task LoadStatusAsync() => RefreshStatusAsync();

    [RelayCommand]
    private void OpenConflictResolver()
    {
        // Sends the navigation message synchronously, for the current worktree.
        Messenger.Send(new NavigateToConflictResolverMessage(SelectedWorktreePath!));
    }

    [RelayCommand]
    private Task ToggleStageAsync(FileStatusRowViewModel? row)
    {
        if (row is null)
        {
            return Task.CompletedTask;
        }

        // Staged rows are unstaged and unstaged rows are staged, so a single click toggles a row.
        return row.IsStaged
            ? UnstageFileAsync(row)
            : StageFileAsync(row);
    }

    [RelayCommand]
    private Task StageFileAsync(FileStatusRowViewModel? row)
    {
        if (row is null)
        {
            return Task.CompletedTask;
        }

        // The label uses only the file name, for example "Stage Foo.cs" for "src/Foo.cs". Every
        // staging and unstaging command here passes preserveFilter: true.
        return RunActionAsync($"Stage {Path.GetFileName(row.FilePath)}", async cancellationToken =>
        {
            string absolute = Path.Combine(SelectedWorktreePath!, row.FilePath);

            // A status row can name a directory; in that case everything under it is staged
            // instead of a single path.
            if (Directory.Exists(absolute))
            {
                await _gitCommitService.StageAllInDirectoryAsync(
                    SelectedWorktreePath!,
                    absolute,
                    cancellationToken);
            }
            else
            {
                await _gitCommitService.StageFileAsync(
                    SelectedWorktreePath!,
                    row.FilePath,
                    cancellationToken);
            }
        }, preserveFilter: true);
    }

    [RelayCommand]
    private Task UnstageFileAsync(FileStatusRowViewModel? row)
    {
        if (row is null)
        {
            return Task.CompletedTask;
        }

        return RunActionAsync($"Unstage {Path.GetFileName(row.FilePath)}", async cancellationToken =>
        {
            await _gitCommitService.UnstageFileAsync(
                SelectedWorktreePath!,
                row.FilePath,
                cancellationToken);
        }, preserveFilter: true);
    }

    [RelayCommand]
    private Task StageAllAsync() => RunActionAsync("Stage all", async cancellationToken =>
    {
        await _gitCommitService.StageAllAsync(SelectedWorktreePath!, cancellationToken);
    }, preserveFilter: true);

    [RelayCommand]
    private Task UnstageAllAsync() => RunActionAsync("Unstage all", async cancellationToken =>
    {
        // Skips the git call when nothing is staged, though RunActionAsync still performs its own
        // steps around the delegate.
        if (HasStagedChanges)
        {
            await _gitCommitService.UnstageAllAsync(SelectedWorktreePath!, cancellationToken);
        }
    }, preserveFilter: true);

    /// <summary>
    /// Any staged change makes the toggle unstage everything; otherwise it stages everything.
    /// </summary>
    [RelayCommand]
    private Task ToggleStageAllAsync() => HasStagedChanges ? UnstageAllAsync() : StageAllAsync();

    [RelayCommand]
    private Task ToggleStageSelectionAsync() => SelectedFile is null
        ? Task.CompletedTask
        : ToggleStageAsync(SelectedFile);

    /// <summary>
    /// Committing is allowed only while no commit is running and the summary holds non-whitespace
    /// text; amend mode is not part of this check.
    /// </summary>
    private bool CanCommit() => !IsCommitting && !string.IsNullOrWhiteSpace(CommitSummary);

    [RelayCommand(CanExecute = nameof(CanCommit))]
    private async Task CommitAsync() => await RunActionAsync("Commit", async cancellationToken =>
    {
        // A whitespace-only description becomes null, so no empty body is sent.
        string? descriptionForCommit = string.IsNullOrWhiteSpace(CommitDescription) ? null : CommitDescription;
        string? commitSha = null;
        // In commit-message-only mode the selected file path goes to the commit service; otherwise
        // null is passed.
        string? stagedFilePath = IsCommitMessageOnlyMode ? SelectedCommitMessageOnlyFilePath : null;
        // The amend prefill is captured before any staging happens.
        string? amendPrefill = IsAmending ? AmendMessagePrefill() : null;

        // When staging is enabled and a staging prompt is needed, everything is staged before the
        // commit.
        if (EnableStaging && NeedsStagingPrompt)
        {
            await _gitCommitService.StageAllAsync(SelectedWorktreePath!, cancellationToken);
        }

        // Amending also needs at least one entry in the commit list; without one, the normal
        // commit path runs even though IsAmending is set.
        if (IsAmending && CommitList.CommitEntryDisplays.Count > 0)
        {
            // The amend message is the prefill, then an empty line, then the description; prefill
            // "Fix" with description "Details" gives those two parts separated by a blank line.
            // CommitSummary is not part of the amend message.
            string message = amendPrefill ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(descriptionForCommit))
            {
                message += "\n\n" + descriptionForCommit;
            }

            commitSha = await _gitCommitService.AmendLastCommitMessageAsync(
                SelectedWorktreePath!,
                message,
                stagedFilePath,
                cancellationToken);
        }
        else
        {
            // Check for unspecified paths
            (string[]? regularPaths, string[] rootPaths) =
                await ResolveCommitPathsAsync(cancellationToken);

            // Root paths are passed only when some exist; an empty array becomes null.
            commitSha = await _gitCommitService.CommitAsync(
                SelectedWorktreePath!,
                CommitSummary,
                descriptionForCommit,
                stagedFilePath,
                cancellationToken,
                paths: regularPaths,
                rootPaths: rootPaths.Length > 0 ? rootPaths : null);
        }

        // After the commit, the saved draft summary and description for this worktree are blanked,
        // so a reload does not bring back the committed message. Worktrees are matched with
        // PathsEqual rather than plain string equality.
        SessionState session = await _sessionPersistenceService.LoadAsync(cancellationToken);

        WorktreeState? worktreeState = session.Worktrees
            .FirstOrDefault(item => _pathWatcherService.PathsEqual(item.Path, SelectedWorktreePath!));

        if (worktreeState is not null)
        {
            worktreeState.CommitSummary = string.Empty;
            worktreeState.CommitDescription = string.Empty;
            await _sessionPersistenceService.SaveAsync(session, cancellationToken);
        }

        // The refresh comes last and uses the same token, so the status reflects the new commit.
        await RefreshStatusAsync(cancellationToken);
    });

    [RelayCommand]
    private async Task AddToGitignoreLineAsync(string? line)
    {
        if (string.IsNullOrWhiteSpace(SelectedWorktreePath) || string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // Surrounding double quotes are stripped from the line before it is added.
        await _gitExcludeService.AddToGitignoreAsync(SelectedWorktreePath!, line.Trim('"'));

        await RefreshStatusAsync();
    }

    [RelayCommand]
    private async Task DiscardHunkAsync(DiffHunkActionViewModel? vm)
    {
        // Staged hunks are left alone; only a hunk that is not staged can be discarded.
        if (vm?.File is null || string.IsNullOrWhiteSpace(SelectedWorktreePath) || vm.IsStaged)
        {
            return;
        }

        IsLoadingDiff = true;

        // Discarding a file's last remaining hunk discards the whole file instead, passing its
        // untracked flag. The loading flag is cleared first because this branch returns before the
        // try block, so the finally block would not clear it.
        if (IsLastHunkInFile(vm.File, vm.Hunk))
        {
            IsLoadingDiff = false;
            await DiscardFileChangesAsyncCore(vm.File.File, isUntracked: vm.File.IsUntracked);
            return;
        }

        try
        {
            IGitDiffReader diffReader = _diffReaderFactory.Create(SelectedWorktreePath);
            // A patch covering just this one hunk is built and handed to the patch service's
            // DiscardHunkAsync.
            string patch = await diffReader.BuildHunkPatchAsync(
                vm.File.File.FilePath,
                vm.Hunk);

            await _gitPatchService.DiscardHunkAsync(
                SelectedWorktreePath!,
                vm.File.File.FilePath,
                patch);

            await RefreshStatusAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            StatusMessage = $"Failed to discard hunk: {ex.Message}";
        }
        finally
        {
            IsLoadingDiff = false;
        }
    }

    [RelayCommand]
    private async Task RewordCommitAsync(CommitListItemViewModel? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(SelectedWorktreePath))
        {
            return;
        }

        StatusMessage = "Rewording…";

        // Setting IsAmending before the history is read also starts the amend prefill through
        // OnIsAmendingChanged.
        IsAmending = true;

        try
        {
            IGitCommitService commitService = _gitCommitServiceFactory.Create(SelectedWorktreePath!);
            List<CommitInfo> allCommits = [];
            List<RecentCommitsViewModel> recentCommitsResult = [];

            // Reads the whole history in pages of 500, and a short or empty page ends the loop.
            // With 1,200 commits, the reads return 500, 500 and 200.
            for (int skip = 0; ; skip += 500)
            {
                IReadOnlyList<CommitInfo> batch = await _gitLogReaderFactory
                    .Create(SelectedWorktreePath)
                    .GetRecentCommitsAsync(500, skip);

                if (batch.Count == 0)
                {
                    break;
                }

                allCommits.AddRange(batch);

                if (batch.Count < 500)
                {
                    break;
                }
            }

            // The commit is matched by comparing each ShortId with the row's ShaShort.
            int targetIndex = allCommits.FindIndex(c => c.ShortId == item.ShaShort);

            if (targetIndex < 0)
            {
                StatusMessage = "Commit not found in history.";
                return;
            }

            // The newest commit, at index 0, skips the rebase setup.
            if (targetIndex > 0)
            {
                // The list is newest-first, so the rebase base is the entry just after the target.
                int newBaseIndex = targetIndex + 1;
                string newBaseRef = allCommits[newBaseIndex].ShortId;

                await commitService.BeginInteractiveRebaseAsync(newBaseRef);

                // Counts the commits newer than the base. With the target at index 3, the base is
                // at index 4 and remaining is 4.
                int remaining = newBaseIndex;

                await commitService.WriteSequenceToAmendEditorAsync(1, remaining);
            }

            // startSha is the oldest commit that was read, or an empty string when the history is
            // empty.
            string startSha = allCommits.Count > 0 ? allCommits[^1].ShortId : string.Empty;
            string firstPage = await _gitLogReaderFactory
                .Create(SelectedWorktreePath)
                .GetCommitsAheadAsync(item.BaseRef!, startSha);

            if (!string.IsNullOrWhiteSpace(firstPage))
            {
                // The output is split on the platform newline, and empty lines are dropped.
                string [] shas = firstPage.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);
                IReadOnlyList<CommitInfo> commitInfos = ToCommitInfo(shas);

                // Rows are sorted by short id in descending order, and the history selection
                // becomes the row whose short id equals startSha, or null when none matches.
                recentCommitsResult = [.. (await RecentCommitsViewModel.CreatePageAsync(
                    commitInfos,
                    _ => _))
                    .OrderByDescending(commit => commit.FullCommit.ShortId)];

                SelectedHistoryItem = recentCommitsResult.FirstOrDefault(x => x.FullCommit.ShortId.Equals(startSha));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            CommitCommand.NotifyCanExecuteChanged();
            // Turning amend off again also clears both message fields through OnIsAmendingChanged.
            IsAmending = false;

            StatusMessage = $"Failed to begin reword: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DiscardFileChangesAsync() => await DiscardFileChangesAsyncCore(
        SelectedFile!.File,
        isUntracked: SelectedFile!.IsUntracked);

    [RelayCommand]
    private async Task StashSelectedFilesAsync()
    {
        // _hasRunStashSelectedFiles blocks a second run until the alert's close callback has
        // restored the stash and cleared the flag.
        if (string.IsNullOrWhiteSpace(SelectedWorktreePath) || _hasRunStashSelectedFiles)
        {
            return;
        }

        _hasRunStashSelectedFiles = true;

        // The message is built now, so it names the branch at stash time.
        string pushMessage = $"[AI] Moved {CurrentBranch} changes to Stash";

        // Only the paths returned by GetTargetFilePaths are stashed.
        await _gitStashService.StashAsync(
            SelectedWorktreePath!,
            pushMessage,
            paths: GetTargetFilePaths());

        await RefreshStatusAsync(); // Reload

        await RecentStashService.RecentStashes(SelectedWorktreePath!);

        // When the alert closes, the newest stash is popped back and status is refreshed; the
        // guard flag is cleared only at the end of this callback.
        TypedEventHandler<PopupContainer, PopupCloseEventArgs> callback =
        async (sender, e) =>
        {
            // The stash pushed above is the newest one.
            await _gitStashService.ApplyStashAsync(
                SelectedWorktreePath!,
                "stash@{0}",
                toPop: true);

            await RefreshStatusAsync(); // Reload

            _hasRunStashSelectedFiles = false;
        };

        // A neutral alert whose close callback carries out the restore.
        SimpleAlertOptions options =
            new()
            {
                Header = "Restore Changes",
                Transparent = true,
                Palette = SimpleAlertPalette.Neutral,
                OnClosedCallback = callback,
                Message = $"{CurrentBranch}'s stashed changes will automatically restore when Push/Switch buttons are clicked.",
            };

        await Messenger.SendAsync(new SimpleAlert(options));
    }
}

/*
 * View model for a window about one pull request. It loads the stored comments and CI checks,
 * syncs comments from the remote, and runs a cancellable automated fix for a single comment. It
 * also performs lifecycle actions (merge, draft toggle, close, reopen) and submits a review built
 * from draft comments held locally. Each operation creates its own DI scope and resolves its
 * service from it, so no resolved service outlives one call. Busy flags guard against reentry and
 * drive the UI, and failures are written to ErrorMessage instead of propagating. Loading comments
 * also reloads checks, and each successful lifecycle action reloads them as well.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class PrCommentsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Used to open a fresh scope per operation, so scoped services are disposed as soon as that
    /// operation ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Non-null only while FixAsync is running. CancelFix relies on this to know whether there is
    /// anything to cancel.
    /// </summary>
    private CancellationTokenSource? _fixCts;

    public Guid PullRequestId { get; }
    public string ExternalId { get; }
    public string PrTitle { get; }
    public string WindowTitle { get; }
    public ObservableCollection<PrCommentItemViewModel> Comments { get; } = new();
    public ObservableCollection<PrCheckItemViewModel> Checks { get; } = new();

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isSyncing;

    [ObservableProperty]
    private bool isLoadingChecks;

    /// <summary>
    /// Holds the id of the comment being fixed. A non-null value blocks a second fix from starting,
    /// and each change is mirrored onto the items' IsFixing flags.
    /// </summary>
    [ObservableProperty]
    private Guid? fixingCommentId;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// This is a local copy of the PR state. Lifecycle commands set it themselves after the service
    /// call returns; it is not re-read from the remote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsMerged),
        nameof(IsOpenOrDraft),
        nameof(StateText),
        nameof(CanReopen),
        nameof(DraftToggleLabel))]
    private PullRequestState state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunLifecycleAction))]
    private bool isLifecycleBusy;

    [ObservableProperty]
    private PrMergeStrategy selectedMergeStrategy = PrMergeStrategy.Merge;

    [ObservableProperty]
    private bool deleteSourceBranch = true;

    [ObservableProperty]
    private ReviewVerdict selectedVerdict = ReviewVerdict.Comment;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitReview))]
    private bool isSubmittingReview;

    [ObservableProperty]
    private string newCommentFilePath = string.Empty;

    /// <summary>
    /// Starts at 1 because AddDraftComment rejects any line below 1.
    /// </summary>
    [ObservableProperty]
    private int newCommentLine = 1;

    [ObservableProperty]
    private string newCommentBody = string.Empty;

    [ObservableProperty]
    private string reviewBody = string.Empty;

    public IReadOnlyList<PrMergeStrategy> MergeStrategies { get; } =
        new[] { PrMergeStrategy.Merge, PrMergeStrategy.Squash, PrMergeStrategy.Rebase };

    public IReadOnlyList<ReviewVerdict> ReviewVerdicts { get; } =
        new[] { ReviewVerdict.Comment, ReviewVerdict.Approve, ReviewVerdict.RequestChanges };

    /// <summary>
    /// State defaults to Open when the caller does not supply one.
    /// </summary>
    public PrCommentsWindowViewModel(
        Guid pullRequestId,
        string externalId,
        string title,
        IServiceScopeFactory scopeFactory,
        PullRequestState state = PullRequestState.Open)
    {
        PullRequestId = pullRequestId;
        ExternalId = externalId;
        PrTitle = title;
        State = state;
        // For example, externalId "42" and title "Fix login" give "Comments: PR #42: Fix login".
        WindowTitle = $"Comments: PR #{externalId}: {title}";
        _scopeFactory = scopeFactory;
        // The count and label properties are computed, so their change notifications are raised by
        // hand on every collection change. DraftComments is already non-null here because property
        // initializers run before the constructor body.
        Comments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CommentCountLabel));
        DraftComments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DraftCommentCount));
            OnPropertyChanged(nameof(DraftCommentLabel));
        };
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var query = scope.ServiceProvider.GetRequiredService<IPullRequestCommentQueryService>();
            var list = await query.ListForPullRequestAsync(PullRequestId, cancellationToken);
            // The list is cleared only after the query succeeds, so a failed load leaves the
            // previous comments visible.
            Comments.Clear();
            foreach (var c in list)
                Comments.Add(new PrCommentItemViewModel(c));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }

        // This sits outside the try, so checks are reloaded even when the comment query failed.
        await LoadChecksAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task OpenCheckUrlAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService is used instead of GetRequiredService: when no opener is registered, the
            // click does nothing and no error is shown.
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
                await opener.OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadChecksAsync(CancellationToken cancellationToken)
    {
        IsLoadingChecks = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            var checks = await prSvc.GetPrChecksAsync(PullRequestId, cancellationToken);
            // Checks are replaced only on success. On failure the old checks stay, and the error
            // never reaches ErrorMessage.
            Checks.Clear();
            foreach (var c in checks)
                Checks.Add(new PrCheckItemViewModel(c));
        }
        catch
        {
            // checks are best-effort; don't block the page
        }
        finally
        {
            IsLoadingChecks = false;
        }
    }

    [RelayCommand]
    private async Task SyncAsync(CancellationToken cancellationToken)
    {
        // This prevents overlapping syncs if the command fires again while one is still running.
        if (IsSyncing)
            return;

        IsSyncing = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sync = scope.ServiceProvider.GetRequiredService<ICommentSyncService>();
            var report = await sync.SyncForPullRequestAsync(PullRequestId, cancellationToken);
            // For example, a report with 3 added and 1 updated gives "Synced: 3 added, 1
            // updated.".
            StatusMessage = $"Synced: {report.Added} added, {report.Updated} updated.";

            // LoadAsync clears ErrorMessage but not StatusMessage, so the sync summary stays shown
            // after the reload.
            await LoadAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSyncing = false;
        }
    }

    [RelayCommand]
    private async Task FixAsync(PrCommentItemViewModel? item)
    {
        // Only one fix may run at a time across all comments in this window.
        if (item is null || FixingCommentId is not null)
            return;

        // Setting this fires OnFixingCommentIdChanged, which marks the matching item as fixing
        // before the service call starts.
        FixingCommentId = item.Item.Id;
        ErrorMessage = null;
        StatusMessage = null;
        _fixCts = new CancellationTokenSource();

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var fixSvc = scope.ServiceProvider.GetRequiredService<ICommentFixService>();

            // A Completed job with a suggestion path raises FixCompleted. A Completed job without
            // a path falls through to the failure branch, which reports job.ErrorMessage or
            // "unknown error".
            var job = await fixSvc.StartFixAsync(item.Item.Id, _fixCts.Token);

            if (job.Status == CommentFixJobStatus.Completed && !string.IsNullOrEmpty(job.SuggestionPath))
            {
                StatusMessage = $"Fix ready for comment on PR #{ExternalId}";
                
                // Notify main window to open the suggestion
                FixCompleted?.Invoke(this, new CommentFixCompletedEventArgs(
                    job.Id,
                    item.Item.Id,
                    ExternalId,
                    job.SuggestionPath));
            }
            else if (job.Status == CommentFixJobStatus.Cancelled)
            {
                StatusMessage = "Fix cancelled";
            }
            else
            {
                ErrorMessage = $"Fix failed: {job.ErrorMessage ?? "unknown error"}";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation can arrive either as a Cancelled job status or as this exception, and
            // both produce the same message.
            StatusMessage = "Fix cancelled";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Fix failed: {ex.Message}";
        }
        finally
        {
            // Disposing and nulling the token source makes a later CancelFix a no-op. Clearing
            // FixingCommentId unmarks every item.
            _fixCts?.Dispose();
            _fixCts = null;
            FixingCommentId = null;
        }
    }

    /// <summary>
    /// Raised only for a completed fix that has a suggestion path. It carries the job id, comment
    /// id, external PR id and path.
    /// </summary>
    public event EventHandler<CommentFixCompletedEventArgs>? FixCompleted;

    partial void OnFixingCommentIdChanged(Guid? value)
    {
        // Only the item whose id matches gets true. A null value clears the flag on every item.
        foreach (var item in Comments)
        {
            item.IsFixing = value.HasValue && item.Item.Id == value.Value;
        }
    }

    [RelayCommand]
    private void CancelFix()
    {
        if (_fixCts is null)
            return;

        StatusMessage = "Cancelling fix…";
        // This only signals the token; disposal and the reset of the busy state happen in
        // FixAsync's finally block.
        _fixCts.Cancel();
    }

    // ---------- PR lifecycle (merge / draft / close / reopen) ----------

    public bool IsMerged => State == PullRequestState.Merged;
    public bool IsOpenOrDraft => State == PullRequestState.Open || State == PullRequestState.Draft;
    public bool IsClosed => State == PullRequestState.Closed;
    public bool CanReopen => State == PullRequestState.Closed;
    /// <summary>
    /// A merged PR allows no further lifecycle action, including a draft toggle or close.
    /// </summary>
    public bool CanRunLifecycleAction => !IsLifecycleBusy && !IsMerged;

    public string StateText => State.ToString();
    public string DraftToggleLabel => State == PullRequestState.Draft ? "Mark ready for review" : "Convert to draft";
    /// <summary>
    /// For example, a count of 0 gives "0 comments" and a count of 1 gives "1 comment".
    /// </summary>
    public string CommentCountLabel => Comments.Count == 1 ? "1 comment" : $"{Comments.Count} comments";

    public bool CanSubmitReview => !IsSubmittingReview;

    [RelayCommand]
    private async Task MergeAsync()
    {
        // The commands have no CanExecute binding, so each method repeats its own guard.
        if (!CanRunLifecycleAction)
            return;

        using (var scope = _scopeFactory.CreateScope())
        {
            // Confirmation is optional: without a registered dialog service the merge proceeds
            // unprompted. This scope is disposed before the merge runs in its own scope.
            var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (confirm is not null)
            {
                var approved = await confirm.ConfirmMergePrAsync(ExternalId, SelectedMergeStrategy, DeleteSourceBranch);
                if (!approved)
                    return;
            }
        }

        // State changes only after MergePrAsync returns. If it throws, State stays as it was and
        // RunLifecycleAsync shows the error.
        await RunLifecycleAsync(async prSvc =>
        {
            await prSvc.MergePrAsync(PullRequestId, SelectedMergeStrategy, DeleteSourceBranch);
            State = PullRequestState.Merged;
            StatusMessage = $"PR #{ExternalId} merged ({SelectedMergeStrategy}).";
        });
    }

    [RelayCommand]
    private async Task ToggleDraftAsync()
    {
        if (!CanRunLifecycleAction)
            return;

        // Toggle target is derived from the PR's current state so the two-way
        // flip (draft ↔ open) is guaranteed correct regardless of which
        // direction the user last pressed.
        var makeDraft = State != PullRequestState.Draft;
        // makeDraft is captured before the call. For example, from Draft it is false, so the PR is
        // marked ready and State becomes Open.
        await RunLifecycleAsync(async prSvc =>
        {
            await prSvc.SetPrDraftAsync(PullRequestId, makeDraft);
            State = makeDraft ? PullRequestState.Draft : PullRequestState.Open;
            StatusMessage = makeDraft ? "Converted to draft." : "Marked ready for review.";
        });
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // Closing a PR that is already closed is skipped.
        if (!CanRunLifecycleAction || IsClosed)
            return;

        using (var scope = _scopeFactory.CreateScope())
        {
            var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (confirm is not null)
            {
                var approved = await confirm.ConfirmClosePrAsync(ExternalId);
                if (!approved)
                    return;
            }
        }

        await RunLifecycleAsync(async prSvc =>
        {
            await prSvc.SetPrStateAsync(PullRequestId, open: false);
            State = PullRequestState.Closed;
            StatusMessage = $"PR #{ExternalId} closed.";
        });
    }

    [RelayCommand]
    private async Task ReopenAsync()
    {
        // This uses CanReopen instead of CanRunLifecycleAction because reopening applies only to
        // Closed, which already excludes Merged.
        if (IsLifecycleBusy || !CanReopen)
            return;

        await RunLifecycleAsync(async prSvc =>
        {
            await prSvc.SetPrStateAsync(PullRequestId, open: true);
            State = PullRequestState.Open;
            StatusMessage = $"PR #{ExternalId} reopened.";
        });
    }

    /// <summary>
    /// This is shared by every lifecycle command: it sets the busy flag, clears messages, resolves
    /// IPrService in a new scope, runs the action and then refreshes checks. Any exception from the
    /// action skips the check refresh and lands in ErrorMessage.
    /// </summary>
    private async Task RunLifecycleAsync(Func<IPrService, Task> action)
    {
        IsLifecycleBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            await action(prSvc);

            // Re-fetch checks — merging / closing typically unblocks protected-branch
            // check rollups that were previously pending or blocked.
            await LoadChecksAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // IsLifecycleBusy drives CanRunLifecycleAction, so resetting it re-enables the
            // lifecycle buttons.
            IsLifecycleBusy = false;
        }
    }

    // ---------- Review draft comments ----------

    public ObservableCollection<ReviewDraftCommentViewModel> DraftComments { get; } = new();

    /// <summary>
    /// Notified by hand from the constructor's DraftComments handler, since it is computed.
    /// </summary>
    public int DraftCommentCount => DraftComments.Count;

    /// <summary>Button label: "Review (3 draft comments)".</summary>
    public string DraftCommentLabel =>
        $"Review ({DraftCommentCount} draft comment{(DraftCommentCount == 1 ? "" : "s")})";

    [RelayCommand]
    private void AddDraftComment()
    {
        // Bound text may be null, so it is coalesced before trimming.
        var path = (NewCommentFilePath ?? string.Empty).Trim();
        var body = (NewCommentBody ?? string.Empty).Trim();
        // Whitespace-only input trims to empty, so it is rejected just like a missing value.
        if (path.Length == 0 || body.Length == 0 || NewCommentLine < 1)
        {
            ErrorMessage = "Enter a file path, a line number of 1 or higher, and a comment.";
            return;
        }

        ErrorMessage = null;
        // The trimmed values are stored. The inputs are then reset, with the line number returning
        // to 1, ready for the next comment.
        DraftComments.Add(new ReviewDraftCommentViewModel(path, NewCommentLine, body));
        NewCommentFilePath = string.Empty;
        NewCommentLine = 1;
        NewCommentBody = string.Empty;
    }

    [RelayCommand]
    private void RemoveDraftComment(ReviewDraftCommentViewModel? comment)
    {
        if (comment is null)
            return;

        // Removal is by reference, and it does nothing if the item is not in the list.
        DraftComments.Remove(comment);
    }

    [RelayCommand(CanExecute = nameof(CanSubmitReview))]
    private async Task SubmitReviewAsync()
    {
        IsSubmittingReview = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // Drafts are converted up front, so the submission and the status count use the same
            // snapshot.
            var comments = DraftComments.Select(c => c.ToDraftComment()).ToList();
            var submission = new ReviewSubmission(
                Verdict: SelectedVerdict,
                Body: string.IsNullOrWhiteSpace(ReviewBody) ? null : ReviewBody.Trim(),
                Comments: comments);

            using var scope = _scopeFactory.CreateScope();
            var prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            await prSvc.SubmitReviewAsync(PullRequestId, submission);

            // Drafts and inputs are cleared only after the submit succeeds. On failure they stay
            // so the user can retry.
            DraftComments.Clear();
            ReviewBody = string.Empty;
            SelectedVerdict = ReviewVerdict.Comment;
            // For example, Approve with 2 drafts gives "Review submitted (Approve, 2 comments).".
            StatusMessage = $"Review submitted ({submission.Verdict}, {comments.Count} comment{(comments.Count == 1 ? "" : "s")}).";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSubmittingReview = false;
        }
    }

    partial void OnIsSubmittingReviewChanged(bool value)
    {
        // The generated command must be told to re-query CanSubmitReview. This disables submit
        // while a review is in flight and blocks a double submission.
        SubmitReviewCommand.NotifyCanExecuteChanged();
    }
}

/*
 * Handles this worktree view's remote sync (pull, fetch, and a sync that picks publish, fetch,
 * pull or push), loading one file's diff into the diff pane, expanding hidden context in a shown
 * diff, lock/unlock/delete of the worktree, and commit-message generation with commit gating. A
 * file row flows through ResolveDiffSource, a fetch of diff text from IWorktreeService,
 * DiffParser, optional image bytes, and finally publication to SelectedDiff, DiffLines and
 * SelectedDiffDocument. SelectedFile, _lastDiffKey and SelectedDiffDocument are shared between
 * loads, and each load rechecks SelectedFile after awaiting so a newer selection wins. The shown
 * service calls resolve their service from a new DI scope disposed when the call finishes. Busy
 * flags are raised before each operation and cleared in finally, and CanSync/CanPushPull read
 * them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    [ObservableProperty]
    private string fileFilter = string.Empty;

    [ObservableProperty]
    private string historyFilter = string.Empty;

    /// <summary>
    /// Every tab-dependent computed property is notified here, so a tab switch makes bindings
    /// re-read which diff, header, combined-diff note and discard state apply.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangesTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsHistoryTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsStashTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsReviewTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsChangesTabAndDrillDown))]
    [NotifyPropertyChangedFor(nameof(IsChangesTabAndNotDrillDown))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffLines))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    [NotifyPropertyChangedFor(nameof(ShowCombinedDiffNote))]
    [NotifyPropertyChangedFor(nameof(HasDiscardableHunks))]
    private int selectedTabIndex;

    /// <summary>
    /// Set by LoadDiffAsyncCore from the effective source, so it stays false when a HEAD-combined
    /// request fell back to the staged diff.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCombinedDiffNote))]
    private bool isCombinedChangesDiff;

    [ObservableProperty]
    private IntegrationAccountListItem? selectedPrAccount;

    [ObservableProperty]
    private PrFilter selectedPrFilter;

    [ObservableProperty]
    private bool isLoadingPrs;

    [ObservableProperty]
    private bool isSyncingPrs;

    [ObservableProperty]
    private string? prListError;

    [ObservableProperty]
    private bool isCreatingPr;

    [ObservableProperty]
    private string? createPrMessage;

    [ObservableProperty]
    private bool createPrIsError;

    [RelayCommand(CanExecute = nameof(CanPushPull))]
    private async Task PullAsync(CancellationToken ct)
    {
        // The flag is raised before any await and cleared in finally, so CanPushPull and CanSync
        // report false for the whole pull, including on failure.
        IsPulling = true;
        NetworkError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            // Captured before the pull and status reload so the toast reports the count as it
            // stood when the pull began: 1 gives "Pulled 1 commit", 3 gives "Pulled 3 commits", 0
            // gives the generic text.
            var behind = BehindCount;
            await svc.PullAsync(Node.Id, EffectivePullStrategy, ct);
            await LoadStatusAsync();
            Toasts?.Show(behind > 0
                ? $"Pulled {behind} commit{(behind == 1 ? "" : "s")} from origin"
                : "Pulled from origin");
        }
        catch (Exception ex)
        {
            // Failures are surfaced through NetworkError rather than rethrown, and no toast is
            // shown.
            NetworkError = ex.Message;
        }
        finally
        {
            IsPulling = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task SyncAsync(CancellationToken ct)
    {
        // No upstream → a plain pull cannot work (git: "there is no tracking
        // information"), so fall through to publishing the branch instead.
        if (!HasUpstream)
        {
            await PublishAsync(ct);
            return;
        }

        // Already in sync: a fetch is the only way to learn about new remote commits.
        if (AheadCount == 0 && BehindCount == 0)
        {
            await FetchAsync(ct);
            return;
        }

        // Behind wins over ahead, so a branch 2 ahead and 1 behind pulls first; the push only runs
        // when nothing is waiting to be pulled.
        if (BehindCount > 0)
        {
            await PullAsync(ct);
            return;
        }

        if (AheadCount > 0)
            await PushAsync(ct);
    }

    /// <summary>
    /// Command wrapper for fetch; SyncAsync calls FetchAsync directly instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSync))]
    private Task FetchCommandAsync(CancellationToken ct) => FetchAsync(ct);

    private async Task FetchAsync(CancellationToken ct)
    {
        IsFetching = true;
        NetworkError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await svc.FetchFromWorktreeAsync(Node.Id, ct);
            // Only reached when the fetch succeeded, so a failed fetch keeps the previous
            // timestamp.
            LastFetchedAt = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            NetworkError = ex.Message;
        }
        finally
        {
            IsFetching = false;
        }

        // Runs after the finally block whether or not the fetch failed, and sits outside the try,
        // so its own exceptions reach the caller.
        await RefreshAheadBehindAsync();
    }

    // An untracked file gets its own "added" diff. An unstaged WORKTREE diff
    // cannot show a file that is both staged and unstaged; HEAD-combined
    // (staged + unstaged) is exactly its full change.
    // Otherwise diff what this side staged (index vs HEAD) or the worktree.
    private static DiffSource ResolveDiffSource(FileStatusRowViewModel row)
    {
        if (row.IsUntracked)
            return DiffSource.Untracked;
        // Check order matters: a row that is untracked never reaches here, and a row both staged
        // and modified gets the combined diff instead of the staged one.
        if (row.IsStaged && row.HasUnstagedChanges)
            return DiffSource.HeadCombined;
        return row.IsStaged ? DiffSource.Cached : DiffSource.Worktree;
    }

    // A staged diff expands against the index; every other source against
    // the worktree.
    private static string ExpansionRev(DiffSource source) => source switch
    {
        DiffSource.Cached => ":0",
        _ => "WORKTREE"
    };

    private async Task LoadDiffAsyncCore(FileStatusRowViewModel row)
    {
        var whitespace = IgnoreWhitespace ? WhitespaceMode.IgnoreAllSpace : WhitespaceMode.None;
        var source = ResolveDiffSource(row);
        // Compared with _lastDiffKey to tell a refresh of the same row, source and whitespace mode
        // from a new selection; toggling IgnoreWhitespace therefore counts as a new load.
        var key = new DiffViewKey(row, source, whitespace);
        // First load for this context clears the pane (selection change);
        // a refresh keeps the current document on screen until the new one
        // is parsed, then swaps by reference.
        var isRefresh = _lastDiffKey == key && SelectedDiffDocument != null;
        if (!isRefresh)
        {
            IsLoadingDiff = true;
            SelectedDiff = string.Empty;
            DiffLines.Clear();
            SelectedDiffDocument = null;
        }

        // The source can differ from the request: a partially staged file
        // prefers the committed-to-worktree diff but falls back to the
        // staged diff when that diff is empty (eol/mode-only staging).
        var effective = source;
        string text;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            text = source switch
            {
                DiffSource.Untracked => await svc.GetUntrackedFileDiffAsync(Node.Id, row.Path),
                DiffSource.HeadCombined =>
                    await svc.GetWorkspaceReviewFileDiffAsync(Node.Id, "HEAD", row.Path, whitespace),
                DiffSource.Cached => await svc.GetFileDiffAsync(Node.Id, row.Path, true, whitespace),
                _ => await svc.GetFileDiffAsync(Node.Id, row.Path, false, whitespace)
            };
            // An empty combined diff, e.g. a file whose staged change is eol- or mode-only, falls
            // back to the staged diff, and expansion then uses the index revision.
            if (source == DiffSource.HeadCombined && text.Length == 0)
            {
                text = await svc.GetFileDiffAsync(Node.Id, row.Path, true, whitespace);
                effective = DiffSource.Cached;
            }
        }
        catch (Exception ex)
        {
            // The error text becomes the diff text and runs through the normal parse and publish
            // path, so it appears in the pane.
            text = "Error loading diff: " + ex.Message;
            effective = source;
        }

        // A rapid A→B load discards A's result: git ran either way, but
        // parsing the superseded diff would build document A and begin an
        // unobserved async image read of row A. Drop it.
        if (!ReferenceEquals(SelectedFile, row))
            return;

        // Publish atomically: build the line list now and publish the
        // document together with the image bytes in one assignment.
        var superseded = false;
        try
        {
            // A refresh whose text is unchanged returns early; the finally still records the key
            // and clears the loading flag, and the on-screen document is kept.
            if (isRefresh && string.Equals(SelectedDiff, text, StringComparison.Ordinal))
                return;

            var doc = DiffParser.Parse(row.Path, text);
            if (doc.IsBinary && DiffDocument.HasImageExtension(row.Path))
            {
                // Image bytes are fetched before anything is published, and the await lets the
                // selection change, hence the second SelectedFile check.
                await PopulateImageBytesAsync(row, doc);
                if (!ReferenceEquals(SelectedFile, row))
                {
                    superseded = true;
                    return;
                }
            }

            SelectedDiff = text;
            RebuildDiffLines();
            SelectedDiffDocument = WithExpansion(doc, new DiffContentSource(
                ExpansionRev(effective), row.Path, whitespace));
            // Must follow the SelectedDiffDocument assignment, because it reads that property.
            RebuildDiscardableHunks(row);
            IsCombinedChangesDiff = effective == DiffSource.HeadCombined;
        }
        finally
        {
            // A superseded load leaves the key and loading flag alone so the newer load owns them.
            if (!superseded)
            {
                _lastDiffKey = key;
                IsLoadingDiff = false;
            }
        }
    }

    /// <summary>
    /// Marks the document as an image even if both blob reads fail. An added or untracked file gets
    /// only AfterImage; a file deleted in the index or the worktree gets only BeforeImage; a
    /// modified one gets both, HEAD before and WORKTREE after.
    /// </summary>
    private async Task PopulateImageBytesAsync(FileStatusRowViewModel row, DiffDocument doc)
    {
        doc.IsImage = true;
        var statusKind = row.IndexStatusKind;
        var isDeleted = statusKind == FileStatusCode.Deleted
            || row.WorktreeStatusKind == FileStatusCode.Deleted;
        var isAdded = row.IsUntracked || statusKind == FileStatusCode.Added;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            if (!isAdded)
                doc.BeforeImage = await svc.GetFileBlobAsync(Node.Id, "HEAD", row.Path);
            if (!isDeleted)
                doc.AfterImage = await svc.GetFileBlobAsync(Node.Id, "WORKTREE", row.Path);
        }
        catch
        {
            // Missing rev/path: leave the preview empty rather than error.
        }
    }

    private void RebuildDiscardableHunks(FileStatusRowViewModel row)
    {
        DiscardableHunks.Clear();
        // Hunks are offered for discard only for tracked, unstaged, non-binary diffs;
        // HasDiscardableHunks is still notified on this early exit so bindings see the cleared
        // list.
        if (row.IsUntracked || row.IsStaged || SelectedDiffDocument is not { IsBinary: false } doc)
        {
            OnPropertyChanged(nameof(HasDiscardableHunks));
            return;
        }

        for (var i = 0; i < doc.Hunks.Count; i++)
            DiscardableHunks.Add(new DiffHunkActionViewModel(i, doc.Hunks[i].ContextHeader));

        OnPropertyChanged(nameof(HasDiscardableHunks));
    }

    private void RebuildDiffLines()
    {
        DiffLines.Clear();
        if (string.IsNullOrEmpty(SelectedDiff)) return;
        // CRLF is normalized first so no line keeps a trailing '\r'; "a\r\nb\n" yields "a", "b"
        // and a final empty line.
        foreach (var raw in SelectedDiff.Replace("\r\n", "\n").Split('\n'))
            DiffLines.Add(new DiffLineViewModel(raw, DiffLineViewModel.Classify(raw)));
    }

    private static DiffDocument WithExpansion(DiffDocument doc, DiffContentSource source) =>
        DiffExpansionContext.TryCreate(doc, source) is { } ctx ? ctx.BuildDocument() : doc;

    [RelayCommand]
    private async Task ExpandDiffGapAsync(DiffExpandRequest? request)
    {
        // Acts on whatever EffectiveDiffDocument currently is; a null request, a document without
        // expansion, or an expansion already in progress makes this a no-op.
        if (request is null || EffectiveDiffDocument is not { } doc ||
            doc.Expansion is not { IsBusy: false } ctx)
            return;

        ctx.IsBusy = true;
        try
        {
            // File content is fetched only when the context reports it needs it; a failed lookup
            // passes null to SetContent.
            if (ctx.NeedsContent)
            {
                byte[]? bytes = null;
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                    bytes = await svc.GetFileBlobAsync(Node.Id, ctx.Source.Rev, ctx.Source.RelativePath);
                }
                catch
                {
                    // Blob lookup failed: the context gets no content.
                }
                ctx.SetContent(bytes);
            }

            ctx.Expand(request.GapIndex, request.Direction);
            // BuildDocument yields a new document, which replaces the old one by reference
            // wherever it is shown.
            ReplaceDocument(doc, ctx.BuildDocument());
        }
        finally
        {
            ctx.IsBusy = false;
        }
    }

    // Swaps in the expanded document on whichever surface currently shows
    // it: the single-file pane, the commit diff, the focused PR diff, or the
    // review diff. Identity is by reference, so the swap is unambiguous.
    private void ReplaceDocument(DiffDocument oldDoc, DiffDocument newDoc)
    {
        // If no surface still holds oldDoc, for example after a tab or selection change during the
        // blob read, the expanded document is dropped.
        if (ReferenceEquals(SelectedDiffDocument, oldDoc))
            SelectedDiffDocument = newDoc;
        else if (ReferenceEquals(CommitDiffDocument, oldDoc))
            CommitDiffDocument = newDoc;
        else if (ReferenceEquals(PrDiffDocument, oldDoc))
            PrDiffDocument = newDoc;
        else if (ReferenceEquals(ReviewDiffDocument, oldDoc))
            ReviewDiffDocument = newDoc;
    }

    [RelayCommand]
    private void DeleteWorktree()
    {
        // The primary worktree cannot be deleted; otherwise the event is raised and removal is
        // left to its subscriber.
        if (Node.IsPrimary) return;
        WorktreeDeleted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task LockWorktreeAsync()
    {
        IsLocking = true;
        WorktreeError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await svc.LockWorktreeAsync(Node.Id, null);
            // The local lock state changes only after the service call succeeds, so a failure
            // leaves Node.IsLocked as it was.
            Node.IsLocked = true;
        }
        catch (Exception ex)
        {
            WorktreeError = ex.Message;
        }
        finally
        {
            IsLocking = false;
        }
    }

    [RelayCommand]
    private async Task UnlockWorktreeAsync()
    {
        IsUnlocking = true;
        WorktreeError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await svc.UnlockWorktreeAsync(Node.Id);
            Node.IsLocked = false;
        }
        catch (Exception ex)
        {
            WorktreeError = ex.Message;
        }
        finally
        {
            IsUnlocking = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGenerateMessage))]
    private async Task GenerateCommitMessageAsync()
    {
        IsGeneratingMessage = true;
        CommitError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var generator = scope.ServiceProvider.GetRequiredService<ICommitMessageGeneratorService>();
            // A null result becomes empty, which clears both summary and description.
            var generated = await generator.GenerateAsync(Node.Id) ?? string.Empty;
            ApplyGeneratedMessage(generated);
        }
        catch (Exception ex)
        {
            CommitError = "AI generation failed: " + ex.Message;
        }
        finally
        {
            IsGeneratingMessage = false;
            // CanGenerateMessage depends on IsGeneratingMessage, so the command's enabled state is
            // re-evaluated once the flag drops.
            GenerateCommitMessageCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanGenerateMessage()
    {
        if (!AiAvailable || IsGeneratingMessage) return false;
        return StatusRows.Any(r => r.IsStaged);
    }

    private bool CanCommit()
    {
        if (IsCommitting || string.IsNullOrWhiteSpace(CommitSummary)) return false;
        // Amending is allowed with nothing staged, but a non-blank summary is always required.
        return IsAmending || StatusRows.Any(r => r.IsStaged);
    }

    /// <summary>
    /// Mirrors CanCommit's rules as user-facing text; while a commit is running it returns null.
    /// Amending with an empty summary gives "Enter a summary to commit".
    /// </summary>
    public string? CommitDisabledReason
    {
        get
        {
            if (IsCommitting) return null;
            var needsChangesButMissing = !IsAmending && StatusRows.All(r => !r.IsStaged);
            var needsSummaryButMissing = string.IsNullOrWhiteSpace(CommitSummary);
            return (needsChangesButMissing, needsSummaryButMissing) switch
            {
                (true, true) => "Stage at least one file and enter a summary to commit",
                (true, false) => "Stage at least one file to commit",
                (false, true) => "Enter a summary to commit",
                _ => null
            };
        }
    }

    public bool HasCommitDisabledReason => CommitDisabledReason is not null;

    /// <summary>
    /// CanSync below uses the same conditions: any push, pull, fetch or commit in progress blocks
    /// both.
    /// </summary>
    private bool CanPushPull() => !IsPushing && !IsPulling && !IsFetching && !IsCommitting;

    private bool CanSync() => !IsPushing && !IsPulling && !IsFetching && !IsCommitting;

    private void ApplyGeneratedMessage(string generated)
    {
        if (string.IsNullOrEmpty(generated))
        {
            CommitSummary = string.Empty;
            CommitDescription = string.Empty;
            return;
        }

        // Leading blank lines are dropped first, then a blank line splits summary from
        // description: "Fix bug\n\nDetails" gives summary "Fix bug" and description "Details".
        var normalized = generated.Replace("\r\n", "\n").TrimStart('\n');
        var blankLineIndex = normalized.IndexOf("\n\n", StringComparison.Ordinal);
        if (blankLineIndex >= 0)
        {
            CommitSummary = normalized[..blankLineIndex].Trim();
            CommitDescription = normalized[(blankLineIndex + 2)..].Trim();
            return;
        }

        // Without a blank line, the first newline splits instead: "Fix\nmore" gives "Fix" and
        // "more".
        var newlineIndex = normalized.IndexOf('\n');
        if (newlineIndex >= 0)
        {
            CommitSummary = normalized[..newlineIndex].Trim();
            CommitDescription = normalized[(newlineIndex + 1)..].Trim();
            return;
        }

        CommitSummary = normalized.Trim();
        CommitDescription = string.Empty;
    }
}

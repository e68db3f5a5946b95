using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Worktree detail header (icon, name, branch, actions) plus a tabbed body with
/// Agents, History, and the diff Viewer. The Agents tab hosts the embedded
/// terminal that drives the workspace's AI/coding harness.
/// </summary>
public partial class WorktreeDetailViewModel : ViewModelBase
{
    private async Task LoadBranchPrChecksAsync(Guid prId, int ticket)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            IReadOnlyList<PrCheck> checks =
                await prSvc.GetPrChecksAsync(prId);
            // Both checks are needed: the pane may have moved to another PR, or a newer load for
            // the same PR may have started, while this one awaited. Only the latest ticket for the
            // current PR publishes its result.
            if (_branchPrChecksPrId != prId || ticket != _branchPrChecksLoadSequence)
            {
                return;
            }

            // Published only after the guard, so a slow response for an earlier PR or load can
            // never replace the rollup of the one now shown.
            BranchPrChecks = PrListItemViewModel.Aggregate(checks);
        }
        catch
        {
            // The CI rollup is informational.
        }
    }

    [RelayCommand]
    private async Task OpenBranchPrUrlAsync()
    {
        WorkspacePrInfo? info = BranchPr;
        // Null info and an empty or missing URL both return here, so only a non-empty URL is
        // opened.
        if (info is not { ExternalUrl.Length: > 0 })
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IFilesystemOpener? opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            // Without a registered opener the click does nothing.
            if (opener is not null)
            {
                await opener.OpenUrlAsync(info.ExternalUrl);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    internal async Task LoadPrChecksAsync(IReadOnlyList<PrListItemViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        foreach (PrListItemViewModel row in rows)
        {
            // Rows that already hold checks are skipped, so calling this again only fetches the
            // missing ones.
            if (row.ChecksLoaded)
            {
                continue;
            }

            // Each row has its own try, so one PR's failed check read does not stop the rows after
            // it.
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
                IReadOnlyList<PrCheck> checks =
                    await prSvc.GetPrChecksAsync(row.Item.Id);
                row.ApplyChecks(checks);
            }
            catch
            {
                // Best-effort.
            }
        }
    }

    [RelayCommand]
    private async Task SyncPrsAsync()
    {
        if (SelectedPrAccount is null)
        {
            return;
        }

        // Set before the await, and cleared in finally even when the sync throws.
        IsSyncingPrs = true;
        PrListError = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            await prSvc.SyncForRepositoryAsync(Node.RepositoryId, SelectedPrAccount.Id);
            await LoadPrsAsync();
        }
        catch (Exception ex)
        {
            // A sync or reload failure is shown in the list's error line instead of the create-PR
            // message.
            PrListError = ex.Message;
        }
        finally
        {
            IsSyncingPrs = false;
        }
    }

    /// <summary>
    /// The "no matching account" message: the account-specific one when an
    /// account is configured but doesn't cover this repository, otherwise the
    /// generic "connect an account" one. Best-effort — any failure falls back to
    /// the generic message.
    /// </summary>
    private async Task<string> BuildNoAccountMessageAsync()
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IIntegrationAccountService accountsSvc =
                scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
            IReadOnlyList<IntegrationAccountListItem> accounts =
                await accountsSvc.ListAsync();
            // The message depends only on whether any account exists; the listed accounts are not
            // matched against this repository here.
            return accounts.Count > 0
                ? "No matching account for this repository. Connect the matching provider in Settings > Accounts."
                : "No integration account configured. Connect a provider to create pull requests.";
        }
        catch
        {
            // Fall back to the generic message below.
        }

        return "No integration account configured. Connect a provider to create pull requests.";
    }

    [RelayCommand]
    private async Task CreatePrAsync()
    {
        CreatePrMessage = null;
        CreatePrIsError = false;
        CreatePrNeedsAccount = false;
        PrListError = null;

        // Accounts are loaded lazily on the first create click when the list is still empty.
        if (PrAccounts.Count == 0)
        {
            await LoadPrAccountsAndPrsAsync();
        }

        // The selected account wins. Without a selection the first loaded account is used, so a
        // single account needs no explicit pick.
        IntegrationAccountListItem? account = SelectedPrAccount ?? PrAccounts.FirstOrDefault();
        if (account is null)
        {
            // The button is disabled with no matching account, so a click normally
            // can't get here; if it does, say why and offer the Accounts page. The
            // message names the matching account when one exists but doesn't cover
            // this repository's host (e.g. a GitHub account on a Bitbucket repo).
            CreatePrMessage = await BuildNoAccountMessageAsync();
            CreatePrIsError = true;
            CreatePrNeedsAccount = true;
            return;
        }

        string? head = null;
        PrPrefill prefill = PrPrefill.Empty;
        try
        {
            // The session title is best-effort preferred input for the PR
            // draft; a read failure just leaves the prefill title/body unset.
            string? sessionTitle = await ReadAgentSessionTitleAsync();
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService svc =
                scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            head = await svc.GetCurrentBranchAsync(Node.Id);
            // Seed the Compose PR dialog with a best-effort conventional-commits
            // title and body drafted from the branch name, the agent session
            // title, and recent commit subjects.
            prefill = await svc.GetPrPrefillAsync(Node.Id, sessionTitle);
        }
        catch
        {
            // Fall back to the node's recorded branch name below.
        }

        // The live branch read may have failed or returned null. The node's recorded branch is
        // then used, and if that is blank the user is asked to check one out.
        head ??= Node.BranchName;
        if (string.IsNullOrWhiteSpace(head))
        {
            CreatePrMessage = "Check out a branch in this workspace before creating a PR.";
            CreatePrIsError = true;
            return;
        }

        // Resolve the branch viewed through the remote (see ResolveHostPullRequestBaseAsync).
        // The default-branch lookup below and the compose dialog's initial base
        // branch both fall back to the local pick.
        string? defaultBranch = await ResolveDefaultBranchAsync();
        PullRequestBaseChoice? hostBase = await ResolveHostPullRequestBaseAsync();
        // The host's base wins. The repository default is used only when the host gave nothing.
        // Either may be null, which leaves the dialog without an initial base.
        string? baseBranch = hostBase?.Branch ?? defaultBranch;

        // GitHub rejects a same-branch PR (base == head). Catch it up front with a
        // clear message rather than surfacing the raw "Invalid/Already exists"
        // error — either when the checked-out branch is the repo's default branch
        // or when it resolves to the same branch as the one the PR would go into.
        if (defaultBranch is { Length: > 0 } &&
            string.Equals(head, defaultBranch, StringComparison.Ordinal))
        {
            CreatePrMessage = $"'{defaultBranch}' is the repository's default branch; check out a feature branch before creating a PR.";
            CreatePrIsError = true;
            return;
        }

        if (baseBranch is { Length: > 0 } &&
            string.Equals(head, baseBranch, StringComparison.Ordinal))
        {
            CreatePrMessage = $"'{baseBranch}' is the branch the pull request would go into; check out a feature branch before creating a PR.";
            CreatePrIsError = true;
            return;
        }

        // The host may have chosen that branch because the local branch is
        // diverged (the remote is canonical); carry the reason to the dialog.
        CreatePrRequested?.Invoke(this, new CreatePrRequestedEventArgs(
            account,
            head,
            baseBranch,
            prefill.Title,
            prefill.Body,
            Node.HarnessKind,
            Node.Path,
            Node.Id,
            hostBase?.Note));
    }

    /// <summary>
    /// Asks the hosting layer for the remote branch the PR dialog should base
    /// against — the remote-canonical view of the current branch: the divergence
    /// choice for a diverged feature branch, or the project's configured
    /// upstream or default branch for an unrelated one-off. Null (no PR surface
    /// registered, the lookup failed, or nothing resolved) means "use the local
    /// view".
    /// </summary>
    private async Task<PullRequestBaseChoice?> ResolveHostPullRequestBaseAsync()
    {
        Func<Task<PullRequestBaseChoice?>>? resolver = PullRequestBaseResolver;
        if (resolver is null)
        {
            return null;
        }

        try
        {
            PullRequestBaseChoice? choice = await resolver();
            // A choice whose branch is empty is treated like no choice, so the caller falls back
            // to the default branch.
            return choice is { Branch.Length: > 0 } ? choice : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Resolving the pull request base of worktree {WorktreeId} failed", Node.Id);
            return null;
        }
    }

    /// <summary>
    /// The PR-creation agent session's title, best-effort and preferred input for
    /// the Compose PR draft: the named session title if this is a Claude
    /// workspace and a saved session can be read, else null. Resolves the
    /// workspace's own launch profile so a dedicated profile's transcripts are
    /// the ones read.
    /// </summary>
    private async Task<string?> ReadAgentSessionTitleAsync()
    {
        string? harness = Node.HarnessKind;
        // A missing or empty harness kind is treated like Claude. Only a different, named harness
        // skips the title read.
        if (harness is { Length: > 0 } &&
            !string.Equals(harness, "claude", StringComparison.Ordinal))
        {
            // The PR-creation agent only runs under the Claude harness.
            return null;
        }

        if (string.IsNullOrWhiteSpace(Node.Path))
        {
            return null;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IClaudeSessionInspector? inspector =
                scope.ServiceProvider.GetService<IClaudeSessionInspector>();
            if (inspector is null)
            {
                return null;
            }

            string? configDir = null;
            IWorkspaceLaunchService? launches =
                scope.ServiceProvider.GetService<IWorkspaceLaunchService>();
            if (launches is not null)
            {
                IClaudeProfileService? profiles =
                    scope.ServiceProvider.GetService<IClaudeProfileService>();
                if (profiles is not null)
                {
                    WorkspaceLaunchSpec? spec =
                        await launches.GetAsync(Node.Path);
                    // The profile id may be null when no launch spec is saved. The profile service
                    // then decides which directory to use.
                    configDir = await profiles.GetConfigDirectoryAsync(spec?.ClaudeProfileId);
                }
            }

            return await inspector.GetSessionTitleAsync(Node.Path, null, configDir);
        }
        catch
        {
            // Falls back to the no-session draft in the caller.
            return null;
        }
    }

    /// <summary>
    /// The repository's default branch, for the "checked out the default branch"
    /// check — the same value the Settings Git card shows and the sidebar reads.
    /// </summary>
    private async Task<string?> ResolveDefaultBranchAsync()
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IRepoService repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
            IReadOnlyList<RepositoryListItem> all = await repos.ListRepositoriesAsync();
            return all.FirstOrDefault(r => r.Id == Node.RepositoryId)?.DefaultBranch;
        }
        catch
        {
            // Leave the check to the caller's other guards.
            return null;
        }
    }

    /// <summary>
    /// Called by the view after the user confirms the Compose PR options:
    /// commits pending changes after confirmation, pushes any unpublished
    /// commits (explicit publish; the create never auto-publishes), and creates
    /// the PR.
    /// </summary>
    public async Task SubmitCreatePrAsync(IntegrationAccountListItem account, CreatePrRequest request)
    {
        IsCreatingPr = true;
        CreatePrMessage = null;
        CreatePrIsError = false;
        CreatePrNeedsAccount = false;
        PrListError = null;
        try
        {
            bool committedNow = false;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService wtSvc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

                // Blocking guards (plan §13.5, §14) — a merge-in-progress has
                // unresolved conflicts that must not be committed over.
                IReadOnlyList<WorktreeFileStatusItem> snapshot =
                    await wtSvc.GetStatusAsync(Node.Id);
                // Checked before anything is committed, so unresolved conflict markers are never
                // committed into the PR.
                if (snapshot.Any(s => s.IsUnmerged))
                {
                    CreatePrMessage = "Resolve this workspace's merge conflicts before creating a PR.";
                    CreatePrIsError = true;
                    return;
                }

                // Only a non-empty status asks for confirmation and commits. A clean worktree goes
                // straight on to the push step with committedNow left false.
                if (snapshot.Count > 0)
                {
                    IConfirmDialogService? confirmService =
                        scope.ServiceProvider.GetService<IConfirmDialogService>();
                    var snapshotPaths = snapshot.Select(FileStatusRowViewModel.FormatDisplayPath).ToList();
                    int snapshotUntracked = snapshot.Count(s => s.IsUntracked);
                    // When no confirm dialog is registered, the commit goes ahead without asking.
                    bool proceed = confirmService is null;
                    if (!proceed)
                    {
                        proceed = await confirmService!.ConfirmCommitAllBeforePrAsync(
                            snapshotPaths,
                            snapshotUntracked);
                    }

                    if (!proceed)
                    {
                        CreatePrMessage = "PR creation cancelled. Commit or stash your changes first.";
                        CreatePrIsError = true;
                        return;
                    }

                    CreatePrMessage = "Committing changes…";
                    // The service reports whether a commit was actually made. That result decides
                    // below whether a push failure aborts creation.
                    committedNow = await wtSvc.CommitAllAsync(
                        Node.Id,
                        BuildCommitMessage(request));
                }
            }

            string? pushWarning = null;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService wtSvc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                AheadBehind ab = await wtSvc.GetAheadBehindAsync(Node.Id);
                // A branch with no upstream is published (which also pushes it) instead of pushed.
                // Ahead is only consulted once an upstream exists.
                if (!ab.HasUpstream)
                {
                    CreatePrMessage = "Publishing branch…";
                    await wtSvc.PublishBranchAsync(Node.Id);
                }
                else if (ab.Ahead > 0)
                {
                    CreatePrMessage = "Pushing commits…";
                    try
                    {
                        await wtSvc.PushAsync(Node.Id);
                    }
                    catch (GitAuthException)
                    {
                        throw;
                    }
                    catch (Exception) when (committedNow)
                    {
                        // The commit landed locally even though the push failed;
                        // surface the failure rather than creating a PR that
                        // wouldn't have the new commit.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // When nothing was committed in this run, a failed push does not stop
                        // creation. The PR is still created from what the remote already has, and
                        // the reason is appended to the success message.
                        pushWarning = $" (local commits could not be pushed: {ex.Message})";
                    }
                }
            }

            PrWriteResult result;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IPrService prSvc =
                    scope.ServiceProvider.GetRequiredService<IPrService>();
                result = await prSvc.CreatePrAsync(
                    Node.RepositoryId,
                    account.Id,
                    request);
            }

            // The push warning already starts with a space, so it reads as a suffix after the URL.
            CreatePrMessage = $"Created PR: {result.ExternalUrl}{pushWarning}";
            PrCreated?.Invoke(this, result.ExternalUrl);
            await LoadPrsAsync();

            // Refresh the ahead-behind badge so publish deactivates.
            await RefreshAheadBehindAsync();
        }
        catch (GitAuthException ex)
        {
            // Credentials, not network: point at the Git settings card rather
            // than the generic retry guidance.
            CreatePrMessage = $"Couldn't create the PR. Check Settings > Git > Authentication. {ex.Message}";
            CreatePrIsError = true;
        }
        catch (Exception ex)
        {
            CreatePrMessage = $"Create PR failed: {ex.Message}";
            CreatePrIsError = true;
        }
        finally
        {
            IsCreatingPr = false;
        }
    }

    /// <summary>
    /// Select the Changes tab and refresh the source-control snapshot.
    /// </summary>
    public void SwitchToChangesTab()
    {
        // The tab is already selected, so selecting it again would not trigger a reload. Refresh
        // directly instead.
        if (SelectedTabIndex == 0)
        {
            RefreshWorkingCopyAsync();
        }
        else
        {
            SelectedTabIndex = 0;
        }
    }

    /// <summary>
    /// Refreshes what the person sees on the Changes and Review tabs — the
    /// worktree status and the review evidence — reloading only the tab that's
    /// showing, and only while it's showing. Periodic refreshes must not stack
    /// overlapping loads (status racing itself kept the progress spinner up);
    /// they coalesce — a request arriving mid-load is remembered (the latest one
    /// wins) and fires once that load finishes. User-initiated refreshes bypass
    /// the limits: review's rate limit, and status coalesces whenever a load is
    /// in flight — the scans carry no cancellation, so overlapping ones would
    /// stack and queue behind the worktree's git lock (a stale spinner that
    /// can't be stopped), and the user's request has to reflect the worktree as
    /// it is now, not as it was when an in-flight scan started.
    /// </summary>
    public Task RefreshWorkingCopyAsync(bool periodic = false)
    {
        // Returns a completed task, so callers awaiting a refresh during a switch continue at
        // once.
        if (BranchSwitcher.IsSwitching)
        {
            // The rows are a switch's diff of two snapshots — a refresh now
            // would reload the old branch's rows under the new branch's
            // heading. The switch's own refresh completes with it.
            return Task.CompletedTask;
        }

        // Fired without awaiting, on every refresh that isn't blocked by a branch switch,
        // whichever tab is showing.
        LoadBranchPrAsync();
        if (IsChangesTabSelected)
        {
            // A status load is already running. A user request is remembered and runs once it
            // finishes (see DrainPendingStatusRefresh). A periodic one is dropped, since the next
            // tick will come anyway.
            if (IsLoadingStatus)
            {
                if (!periodic)
                {
                    _statusRefreshPending = true;
                }

                return Task.CompletedTask;
            }

            return RefreshChangesAsync();
        }

        if (IsReviewTabSelected)
        {
            // Periodic refreshes run through the review floor; user ones act now.
            if (periodic && UtcNow() - _lastPeriodicReviewUtc < MinPeriodicReviewInterval)
            {
                return Task.CompletedTask;
            }

            if (_reviewLoadInFlight)
            {
                // Coalesce, as the Changes tab does — a Fetch runs under this
                // very spinner, so it must not be silently dropped.
                if (!periodic)
                {
                    _reviewRefreshPending = true;
                }

                return Task.CompletedTask;
            }

            if (periodic)
            {
                // Stamped only when a periodic load actually starts, so a tick skipped because a
                // load was in flight does not delay the next one.
                _lastPeriodicReviewUtc = UtcNow();
            }

            return RefreshReviewAsync();
        }

        return Task.CompletedTask;
    }

    private void DrainPendingStatusRefresh()
    {
        if (!_statusRefreshPending)
        {
            return;
        }

        _statusRefreshPending = false;
        // The pending flag is cleared before the load starts, so a request arriving during this
        // load sets it again and is not lost.
        _ = LoadStatusAsync();
    }

    private void DrainPendingReviewRefresh()
    {
        if (!_reviewRefreshPending)
        {
            return;
        }

        // Same order as the status drain: clear first, then start, so a request that arrives
        // mid-load queues once more.
        _reviewRefreshPending = false;
        _ = RefreshReviewAsync();
    }

    /// <summary>
    /// Reads the review evidence bypassing the read cache — the user asked
    /// (toolbar Refresh, or a git-graph operation that just ran), never the
    /// periodic sweep, which comes through <see cref="RefreshWorkingCopyAsync"/>.
    /// Ignores load-in-flight and rate limits; callers coalesce if they call this
    /// mid-load.
    /// </summary>
    internal Task RefreshReviewAsync() => LoadReviewCoreAsync(true);

    /// <summary>
    /// Reloads what the currently-visible git tabs show — status, and review
    /// when the Review tab is showing — used when a git operation (stage,
    /// discard, switch branch …) changes the worktree or its HEAD under the
    /// user's feet. The load is kicked off fire-and-forget; while a load is
    /// running the request coalesces: it's recorded and runs once the load
    /// finishes, because these callers fire one-shot.
    /// </summary>
    internal void RequestGitTabReload()
    {
        // State-changing verbs call this on a tab the user may be leaving mid
        // load; a silent drop would strand the mutated working tree behind a
        // spinner with no retry.
        if (IsLoadingStatus)
        {
            // The status request is queued regardless of which tab is selected. The review reload
            // below runs only when the Review tab is showing.
            _statusRefreshPending = true;
        }
        else
        {
            _ = RefreshChangesAsync();
        }

        if (!IsReviewTabSelected)
        {
            return;
        }

        if (_reviewLoadInFlight)
        {
            _reviewRefreshPending = true;
        }
        else
        {
            _ = LoadReviewCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Reloads the source-control snapshot and the Changes review facts. STATUS
    /// goes first so a slow review-facts read can't hold the progress spinner
    /// open; the follow-up review read is skipped when nothing observable
    /// changed since the last one (see <see cref="MaybeRefreshReviewFacts"/>).
    /// </summary>
    private async Task RefreshChangesAsync()
    {
        // Awaited, so the review-facts decision below sees the status rows this load just
        // produced.
        await LoadStatusCommand.ExecuteAsync(null);
        MaybeRefreshReviewFacts();
    }

    /// <summary>
    /// The in-flight Changes review-facts read, if any. The view-load pipeline
    /// awaits this so its "loaded before reveal" contract keeps covering the
    /// async full-page reads (and tests can await the read deterministically).
    /// </summary>
    internal Task? ReviewFactsLoad { get; private set; }

    /// <summary>
    /// Starts the Changes review-facts read when STATUS changed them or the facts
    /// are out of the freshness window. It fires once, fire-and-forget; the rate
    /// limits apply only to skipped follow-ups, never to a first read.
    /// </summary>
    private void MaybeRefreshReviewFacts()
    {
        // The Changes tab shows nothing for a primary (the repository's git
        // graph is in its place), and a late completion must not repopulate it
        // after a branch switch hands the view to another worktree.
        if (Node.IsPrimary || _reviewFactsInFlight || !IsChangesTabSelected)
        {
            // Checked before building the signature, so a primary worktree, a hidden Changes tab
            // or a read in flight never moves the rate-limit timestamp.
            return;
        }

        ReviewFactsSignature signature = BuildReviewFactsSignature();
        DateTime now = UtcNow();
        // The freshness window runs from the later of two times: the last read this view started,
        // and the last review the worktree itself recorded (which another reader may have
        // applied). Either one counts as a recent read.
        DateTime lastAttempt = Node.ReviewObservedAtUtc is { } observed && observed > _lastReviewFactsAttemptUtc
            ? observed
            : _lastReviewFactsAttemptUtc;
        // This read is due in two cases. The first is when the last one is older than
        // ReviewMaxAge, whatever changed. The second is when the STATUS signature differs and at
        // least MinPeriodicReviewInterval has passed. For example, if the interval were 30s and
        // the max age 5 min, a changed signature 10s after a read waits, while an unchanged one
        // reads again only after 5 min.
        bool due = now - lastAttempt >= WorkspaceRowViewModel.ReviewMaxAge ||
            (!Equals(signature, _reviewFactsSignature) && now - lastAttempt >= MinPeriodicReviewInterval);
        if (!due)
        {
            return;
        }

        // Stamped before the read starts, so a read that fails still counts as an attempt and is
        // not retried on every refresh.
        _lastReviewFactsAttemptUtc = now;
        // Kept so the view-load pipeline and tests can await this exact read. It is left as it was
        // when no read starts.
        ReviewFactsLoad = LoadReviewFactsAsync(signature);
    }

    /// <summary>
    /// Reads the authoritative review block and publishes it to the worktree's
    /// review state (which propagates to its sidebar row). Only this worktree's
    /// ticket-guarded setter is used, and a stale snapshot never overwrites
    /// published review fields.
    /// </summary>
    private async Task LoadReviewFactsAsync(ReviewFactsSignature signature)
    {
        // Set first, so a refresh arriving during the read returns early from
        // MaybeRefreshReviewFacts instead of starting a second read.
        _reviewFactsInFlight = true;
        // The attempt's signature, not its completion time, backs the
        // equal-signature rate limit: an attempt against a settled status is
        // fine to repeat later, while a status that changed mid-attempt reads
        // as genuinely new work.
        _reviewFactsSignature = signature;

        // The ticket lets ApplyReview drop this result if a newer read has begun for the same
        // worktree in the meantime.
        long ticket = Node.BeginReviewRead();
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService worktreeSvc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            WorkspaceReview review = await worktreeSvc.GetWorkspaceReviewAsync(Node.Id);
            Node.ApplyReview(review, ticket, UtcNow());
        }
        catch
        {
            // Best effort: the row keeps its derived waiting prompt.
        }
        finally
        {
            // Cleared even when the read throws; otherwise no later review-facts read could start.
            _reviewFactsInFlight = false;
        }
    }

    /// <summary>
    /// Fingerprint of the STATUS inputs that can change a review readiness: the
    /// working-directory status plus the workspace's HEAD and upstream counts.
    /// Equal signatures mean the last read already saw these facts.
    /// </summary>
    private ReviewFactsSignature BuildReviewFactsSignature()
    {
        // Per-row hashes are added, so the sum does not depend on row order. Rows are
        // fingerprinted by path and original path only, so a change that keeps the same set of
        // paths gives an equal fingerprint; the row count is carried separately.
        long statusFingerprint = 0;
        foreach (FileStatusRowViewModel row in StatusRows)
        {
            // HashCode.Combine is seeded per process, so these fingerprints are only comparable
            // within one run.
            statusFingerprint += HashCode.Combine(row.Path, row.OriginalPath);
        }

        return new ReviewFactsSignature(
            _liveHeadBranch,
            AheadCount,
            BehindCount,
            HasUpstream,
            StatusRows.Count,
            statusFingerprint);
    }

    /// <summary>
    /// Select the Review tab and refresh the PR-readiness evidence.
    /// </summary>
    public void SwitchToReviewTab()
    {
        if (Node.IsPrimary)
        {
            return;
        }

        // Index 3 is the Review tab, as in SwitchToReviewTab's callers. Re-selecting it reloads
        // instead of only switching.
        if (SelectedTabIndex == 3)
        {
            if (_reviewLoadInFlight)
            {
                // Coalesce as the Changes tab does — the request is honored once
                // the running load finishes.
                _reviewRefreshPending = true;
            }
            else
            {
                _ = LoadReviewCommand.ExecuteAsync(null);
            }
        }
        else
        {
            SelectedTabIndex = 3;
        }
    }

    /// <summary>
    /// Clears the PR detail drill-in, returning to the PR tab list. Bound to the
    /// PR detail view's Back button.
    /// </summary>
    [RelayCommand]
    private void BackFromPr()
    {
        SelectedPr = null;
    }

    /// <summary>
    /// Show the changes-mode file history panel scoped to <paramref name="filePath"/>.
    /// Bound to the Changes-mode history affordance on each status row (PR-2.2).
    /// </summary>
    [RelayCommand]
    private void ShowFileHistory(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        ClearBlame();
        HistoryFileScope = filePath;
        _fileHistoryLimit = HistoryPageSize;
        // Switching mode and tab would normally reload history by itself. Suppressing it avoids a
        // load that ignores the page limit just set; the single explicit load below replaces it.
        _suppressHistoryReload = true;
        try
        {
            IsGraphModeActive = false;
            SelectedTabIndex = 1;
        }
        finally
        {
            // Reset in finally, so an exception from a property setter can't leave history reloads
            // suppressed for good.
            _suppressHistoryReload = false;
        }

        LoadHistoryAsync(append: false);
    }

    /// <summary>
    /// Clears the file scope and reloads the unscoped history list.
    /// </summary>
    [RelayCommand]
    private void ClearHistoryFileScope()
    {
        if (!HasHistoryFileScope)
        {
            return;
        }

        HistoryFileScope = null;
        // The page limit goes back to one page whenever the scope changes, so a deep scroll in one
        // file's history doesn't carry over.
        _fileHistoryLimit = HistoryPageSize;
        LoadHistoryAsync(append: false);
    }

    /// <summary>
    /// Loads blame for <paramref name="filePath"/> on the History tab's file
    /// scope. The path must be the file the user chose to inspect; the Changes
    /// status rows pass their own row, and a future PR or diff affordance can
    /// reuse the same command without changing the read path.
    /// </summary>
    [RelayCommand]
    private void ShowBlame(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        _ = LoadBlameAsync(filePath);
    }

    [RelayCommand]
    private void ClearBlame()
    {
        if (BlameFilePath is null)
        {
            return;
        }

        BlameFilePath = null;
        BlameError = null;
        BlameLines.Clear();
        OnPropertyChanged(nameof(HasNoBlameLines));
    }

    private async Task LoadBlameAsync(string filePath)
    {
        // The file path is set before the await; the stale-result checks below compare against it.
        BlameFilePath = filePath;
        BlameError = null;
        IsLoadingBlame = true;
        BlameLines.Clear();
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            IReadOnlyList<BlameLine> lines = await svc.BlameAsync(Node.Id, filePath);
            // Another blame request or ClearBlame may have replaced the file while this awaited.
            // Results for a file no longer shown are discarded.
            if (!string.Equals(BlameFilePath, filePath, StringComparison.Ordinal))
            {
                return;
            }

            foreach (BlameLine line in lines)
            {
                BlameLines.Add(line);
            }
        }
        catch (Exception ex)
        {
            // An error from a superseded request must not be shown under another file's heading.
            if (string.Equals(BlameFilePath, filePath, StringComparison.Ordinal))
            {
                BlameError = ex.Message;
            }
        }
        finally
        {
            // Only the current request turns the spinner off, so an older request finishing first
            // can't hide a load still running.
            if (string.Equals(BlameFilePath, filePath, StringComparison.Ordinal))
            {
                IsLoadingBlame = false;
            }

            OnPropertyChanged(nameof(HasNoBlameLines));
        }
    }

    /// <summary>
    /// Cherry-picks a history commit onto the worktree's HEAD via the paste flow
    /// in the shell (PR-2.3). A dirty working set is blocked before any PTY send.
    /// </summary>
    [RelayCommand]
    private void CherryPickCommit(string sha)
    {
        if (string.IsNullOrWhiteSpace(sha))
        {
            return;
        }

        CherryPickRequested?.Invoke(this, new CherryPickRequest(sha, ChooseTarget: false));
    }

    /// <summary>
    /// Pastes SHA-shaped clipboard text into the workspace shell after the plain-
    /// text scope check. Silent — never echoes the value to chat or status.
    /// </summary>
    public void RequestPasteCherryPick(string sha)
    {
        if (string.IsNullOrWhiteSpace(sha) || !LooksLikeSha(sha))
        {
            return;
        }

        // Trimmed here because LooksLikeSha trims only for its own test; the raw text may carry
        // surrounding whitespace.
        CherryPickRequested?.Invoke(this, new CherryPickRequest(sha.Trim(), ChooseTarget: false));
    }

    /// <summary>
    /// True when the trimmed text is 7 to 40 hex characters, i.e. a full or
    /// abbreviated commit SHA.
    /// </summary>
    public static bool LooksLikeSha(string? text)
    {
        if (text is null)
        {
            return false;
        }

        string t = text.Trim();
        // 7 to 40 characters, e.g. "a1b2c3d" (7) up to a full 40-character SHA. Anything longer or
        // shorter is rejected before the character check.
        if (t.Length is < 7 or > 40)
        {
            return false;
        }

        foreach (char c in t)
        {
            // Both upper- and lower-case hex are accepted, so pasted upper-case SHAs pass too.
            bool hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Detaches HEAD onto a pull request's exact source SHA. The
    /// workspace stays "current" on its branch.
    /// </summary>
    [RelayCommand]
    private async Task CheckoutPrFromTab(PrListItemViewModel? pr)
    {
        if (pr is null)
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            // The checkout result goes to subscribers. Only failures are shown here, in the PR
            // list's error line.
            PrCheckoutResult result = await prSvc.CheckoutPrAsync(pr.Item.Id);
            PrCheckedOut?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            PrListError = ex.Message;
        }
    }

    private async Task LoadPrFilesAsync(PrListItemViewModel pr)
    {
        IsLoadingPrFiles = true;
        PrFilesError = null;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            IReadOnlyList<PrChangedFile> files =
                await prSvc.GetChangedFilesAsync(pr.Item.Id);
            // The user may have selected another PR during the read. Its list must not be
            // replaced by this PR's files.
            if (!ReferenceEquals(SelectedPr, pr))
            {
                return;
            }

            // Cleared only after the read succeeds. A failed read keeps the previous list and
            // shows the error beside it.
            PrChangedFiles.Clear();
            foreach (PrChangedFile file in files)
            {
                PrChangedFiles.Add(new PrChangedFileViewModel(file));
            }
        }
        catch (Exception ex)
        {
            PrFilesError = ex.Message;
        }
        finally
        {
            IsLoadingPrFiles = false;
        }
    }

    private async Task LoadPrFileDiffAsync(PrChangedFileViewModel file)
    {
        PrListItemViewModel? pr = SelectedPr;
        if (pr is null)
        {
            return;
        }

        IsLoadingDiff = true;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IPrService prSvc = scope.ServiceProvider.GetRequiredService<IPrService>();
            string diff = await prSvc.GetFileDiffAsync(pr.Item.Id, file.FilePath);

            // The user may have switched PR or file while this awaited.
            if (!ReferenceEquals(SelectedPr, pr) || !ReferenceEquals(SelectedPrFile, file))
            {
                return;
            }

            _prDiffLines.Clear();
            foreach (string line in diff.Split('\n'))
            {
                _prDiffLines.Add(new DiffLineViewModel(line, DiffLineViewModel.Classify(line)));
            }

            // An empty source SHA gives no content source, so the diff is shown without context
            // expansion.
            Sha prSha = pr.Item.SourceSha;
            PrDiffDocument = WithExpansion(
                DiffParser.Parse(file.FilePath, diff),
                string.IsNullOrEmpty((string)prSha) ? null : new DiffContentSource((string)prSha, file.FilePath));
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        catch (Exception)
        {
            // On failure both views are emptied, so the diff of the previously shown file isn't
            // left under the newly clicked one.
            _prDiffLines.Clear();
            PrDiffDocument = null;
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        finally
        {
            IsLoadingDiff = false;
        }
    }

    private async Task LoadCommitFilesAsync(CommitListItemViewModel commit)
    {
        Zensavex.Domain.Dto.FileHistoryEntry? scope = commit.FileScope;
        if (scope is not null)
        {
            // Only the first character of the status is kept: a status like "R100" becomes "R". An
            // empty status is shown as a modification.
            string status = scope.ChangeStatus.Length > 0
                ? scope.ChangeStatus[..1]
                : "M";
            CommitChangedFiles.Clear();
            CommitChangedFiles.Add(new PrChangedFileViewModel(
                new PrChangedFile(scope.PathAtCommit, status)));
            // This path doesn't await, so the loading flag and error are reset directly; otherwise
            // a previous load's state would linger.
            IsLoadingCommitFiles = false;
            CommitFilesError = null;
            OnPropertyChanged(nameof(HasNoCommitChangedFiles));
            // A file-scoped history entry has exactly one file, which is selected right away, so
            // its diff opens without another click.
            SelectedCommitFile = CommitChangedFiles[0];
            return;
        }

        IsLoadingCommitFiles = true;
        CommitFilesError = null;

        try
        {
            using IServiceScope serviceScope = _scopeFactory.CreateScope();
            IWorktreeService svc =
                serviceScope.ServiceProvider.GetRequiredService<IWorktreeService>();
            IReadOnlyList<PrChangedFile> files =
                await svc.GetCommitChangedFilesAsync(Node.Id, commit.Sha);
            // The user may have selected another commit during the read. Its list must not be
            // replaced by this commit's files.
            if (!ReferenceEquals(SelectedHistoryItem, commit))
            {
                return;
            }

            CommitChangedFiles.Clear();
            foreach (PrChangedFile file in files)
            {
                CommitChangedFiles.Add(new PrChangedFileViewModel(file));
            }
        }
        catch (Exception ex)
        {
            CommitFilesError = ex.Message;
        }
        finally
        {
            IsLoadingCommitFiles = false;
        }
    }
}

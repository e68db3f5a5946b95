/*
 * Exposes per-worktree git operations to the rest of the application. Each method turns a worktree
 * or repository id into a checkout path or a stored row, then either calls the git engine directly
 * or forwards to the commit, sync or inspection service. Stored worktree rows follow disk state:
 * branch, lock and existence changes are saved through the unit of work only after the git step
 * has returned, so a git call that throws leaves the row as it was. Creation runs in a fixed
 * order: validation, choice of base branch, checkout, file carry-over, ticket lookup and row
 * insert, and the checkout is undone if the request is cancelled during carry-over. Switching,
 * renaming and deleting are gated so agent workspaces, live folder sessions and the main checkout
 * each get their own treatment.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.Validation;
using Zensavex.Domain.ValueObjects;
using Zensavex.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Working copy operations.
/// </summary>
public class WorktreeService(IWorktreeRepository worktrees, ITicketRefStore ticketRefs, IUnitOfWork unitOfWork,
    IGitEngine gitEngine, IGitContextResolver context, IWorktreeCarryoverService carryover, ILogger<WorktreeService> logger,
    ICommitService commitService, ISyncService syncService, ICommitInspectionService commitInspectionService,
    IMainCheckoutResolver mainCheckout, ISettingsService settings, IAppPaths appPaths) : IWorktreeService
{
    /// <summary>
    /// Each constructor parameter is kept in a read-only field and never reassigned, so the service
    /// carries no per-call state between requests.
    /// </summary>
    private readonly IWorktreeRepository _worktrees = worktrees;
    private readonly ITicketRefStore _ticketRefs = ticketRefs;
    private readonly IUnitOfWork _uow = unitOfWork;
    private readonly IGitEngine _gitEngine = gitEngine;
    private readonly IGitContextResolver _context = context;
    private readonly IWorktreeCarryoverService _carryover = carryover;
    private readonly ILogger<WorktreeService> _logger = logger;
    private readonly ICommitService _commitService = commitService;
    private readonly ISyncService _syncService = syncService;
    private readonly ICommitInspectionService _commitInspectionService = commitInspectionService;
    private readonly IMainCheckoutResolver _mainCheckout = mainCheckout;
    private readonly ISettingsService _settings = settings;
    private readonly IAppPaths _appPaths = appPaths;

    /// <summary>
    /// The path is resolved before git runs, so a worktree id that cannot be resolved fails before
    /// any status is read. Each engine entry then goes through MapStatusItem, which adds the staged
    /// and modified flags the status lists use.
    /// </summary>
    public async Task<IReadOnlyList<WorktreeFileStatusItem>> GetStatusAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        var items = await _gitEngine.GetStatusAsync(path, cancellationToken);
        return items.Select(MapStatusItem).ToList();
    }

    /// <summary>
    /// The path list goes to the engine unchanged; how an empty list or an unknown path is handled
    /// is up to the engine.
    /// </summary>
    public async Task StageFilesAsync(Guid worktreeId, IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        await _gitEngine.StageFilesAsync(wt, paths, cancellationToken);
    }

    public async Task UnstageFilesAsync(Guid worktreeId, IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        await _gitEngine.UnstageFilesAsync(wt, paths, cancellationToken);
    }

    /// <summary>
    /// Tracked and untracked paths arrive as separate lists and reach the engine as separate lists,
    /// so the caller decides which list each file belongs in.
    /// </summary>
    public async Task DiscardFileChangesAsync(Guid worktreeId, IReadOnlyList<string> trackedPaths, IReadOnlyList<string> untrackedPaths, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        await _gitEngine.DiscardFileChangesAsync(wt, trackedPaths, untrackedPaths, cancellationToken);
    }

    /// <summary>
    /// includeUntracked is passed straight through, and the engine decides how far the discard
    /// reaches.
    /// </summary>
    public async Task DiscardAllChangesAsync(Guid worktreeId, bool includeUntracked, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        await _gitEngine.DiscardAllChangesAsync(wt, includeUntracked, cancellationToken);
    }

    /// <summary>
    /// Commit operations are forwarded by worktree id; the commit service resolves the path itself.
    /// </summary>
    public Task CommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
        => _commitService.CommitAsync(worktreeId, message, cancellationToken);

    public Task<bool> CommitAllAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
        => _commitService.CommitAllAsync(worktreeId, message, cancellationToken);

    /// <summary>
    /// Checks run from cheapest to most expensive. An empty target path or a malformed ticket
    /// reference is rejected before any lookup, and an existing target directory is rejected before
    /// any git work, so a failure up to that point leaves nothing on disk.
    /// </summary>
    public async Task<WorktreeListItem> CreateWorktreeAsync(CreateWorktreeRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.TargetPath))
            throw new ArgumentException("Target path must not be empty.");

        // A null ticket reference skips this check. A non-null one must pass TicketRefValidator,
        // and the error text names AB-1234 and #42 as the accepted shapes.
        if (request.TicketRef is not null && !TicketRefValidator.IsValid(request.TicketRef))
            throw new ArgumentException($"Invalid ticket reference: '{request.TicketRef}'. Use format AB-1234 or #42.");

        var repo = await _context.FindRepoAsync(request.RepositoryId, cancellationToken)
            ?? throw new InvalidOperationException($"Repository {request.RepositoryId} not found.");

        // The target must not exist yet, so git never creates a checkout inside a folder that
        // already holds other content.
        if (Directory.Exists(request.TargetPath))
            throw new InvalidOperationException($"Directory already exists: {request.TargetPath}");

        // When a new branch is requested with no name but with a ticket, the name comes from
        // NormalizeBranchName. An explicit name always wins, and with neither a name nor a ticket
        // the blank name goes to the engine as given.
        var effectiveBranchName = request.BranchName;
        if (request.CreateNewBranch && string.IsNullOrWhiteSpace(effectiveBranchName) && request.TicketRef is not null)
            effectiveBranchName = TicketRefValidator.NormalizeBranchName(request.TicketRef);

        // A new branch with no base falls back to the branch the main checkout is on, then to the
        // repository default (see ResolveForkPointBranchAsync). When an existing branch is checked
        // out, the base is kept exactly as the caller sent it.
        var effectiveBaseBranch = request.BaseBranch;
        if (request.CreateNewBranch && string.IsNullOrWhiteSpace(effectiveBaseBranch))
            effectiveBaseBranch = await ResolveForkPointBranchAsync(repo, cancellationToken);
        // The refresh needs a branch name, so it only runs when a base was found. It runs before
        // the checkout, so the new branch forks from the advanced ref.
        if (request.CreateNewBranch && !string.IsNullOrWhiteSpace(effectiveBaseBranch))
            await TryRefreshBaseBranchAsync(request.RepositoryId, effectiveBaseBranch, cancellationToken);

        // After this call the checkout exists on disk, but no worktree row has been added yet.
        await _gitEngine.CreateWorktreeAsync(repo.CanonicalPath, request.TargetPath, effectiveBranchName,
            request.CreateNewBranch, effectiveBaseBranch, cancellationToken);

        try
        {
            // Carry-over runs against the freshly created checkout. Only cancellation is handled
            // here; any other exception from it propagates unchanged.
            await _carryover.CarryFilesAsync(request.RepositoryId, request.TargetPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled after git created the checkout — otherwise the half-carried-over folder
            // lingers until the next list refresh and the operator's second attempt can collide
            // with whatever git left behind. Best-effort: a cleanup failure shouldn't mask the
            // cancellation the caller is waiting on.
            try
            {
                // Cleanup uses CancellationToken.None because the caller's token is already
                // cancelled and would stop the removal at once.
                await WorktreeRemoval.RemoveFromDiskAsync(_gitEngine, _logger, repo.CanonicalPath, request.TargetPath,
                    _appPaths.RepositoriesRoot, CancellationToken.None);
                // The branch is deleted only when this request asked for a new one. force: true
                // stops git from refusing it as unmerged. An existing branch the caller checked
                // out is never deleted here.
                if (request.CreateNewBranch && !string.IsNullOrEmpty(effectiveBranchName))
                    await _gitEngine.DeleteBranchAsync(repo.CanonicalPath, effectiveBranchName, force: true, CancellationToken.None);
            }
            catch (Exception cleanupError)
            {
                _logger.LogWarning(cleanupError, "Could not clean up cancelled worktree creation at {Path}", request.TargetPath);
            }
            // The caller receives its own OperationCanceledException, and no row is written for
            // the checkout that was just removed.
            throw;
        }

        // The reference is trimmed and looked up by external id, so a second worktree for the same
        // ticket reuses the existing TicketRef instead of adding a duplicate row.
        Guid? ticketRefId = null;
        if (request.TicketRef is not null)
        {
            var externalId = request.TicketRef.Trim();
            var existing = await _ticketRefs.FindByExternalIdAsync(externalId, cancellationToken);
            if (existing is not null)
            {
                ticketRefId = existing.Id;
            }
            else
            {
                // The new TicketRef is only added to the repository here; no save happens until
                // the SaveChangesAsync call after the worktree row is added.
                var entity = new TicketRef
                {
                    Id = Guid.NewGuid(),
                    ExternalId = externalId,
                    Provider = TicketRefValidator.InferProvider(request.TicketRef),
                };
                _ticketRefs.Add(entity);
                ticketRefId = entity.Id;
            }
        }

        // HEAD is read from the new checkout itself, so the stored SHA matches what git actually
        // checked out. Sha.FromNullable accepts a null result, for example from an unborn branch.
        var headSha = await _gitEngine.GetHeadShaAsync(request.TargetPath, cancellationToken);
        // A blank base collapses to null, so the row never stores an empty or whitespace base
        // branch.
        var baseBranch = string.IsNullOrWhiteSpace(effectiveBaseBranch) ? null : effectiveBaseBranch;
        var entity2 = Worktree.Create(
            repositoryId: request.RepositoryId,
            path: request.TargetPath,
            branchName: effectiveBranchName,
            headSha: Sha.FromNullable(headSha),
            purpose: request.Purpose,
            baseBranch: baseBranch,
            ticketRefId: ticketRefId,
            sourceIssue: request.SourceIssue,
            harnessKind: request.HarnessKind,
            harnessCommand: request.HarnessCommand,
            claudeProfileId: request.ClaudeProfileId,
            initialPrompt: request.InitialPrompt,
            cloudSession: request.CloudSession,
            createdAtUtc: DateTime.UtcNow);
        _worktrees.Add(entity2);
        // A single save persists the worktree row, together with any ticket reference added above,
        // after all git and file work has finished.
        await _uow.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Created worktree at {Path} for repo {RepoId}", request.TargetPath, request.RepositoryId);
        return ToListItem(entity2);
    }

    /// <summary>
    /// Adopts a checkout that already exists on disk. Unlike creation, it runs no git command that
    /// changes the repository; it only reads HEAD.
    /// </summary>
    public async Task<WorktreeListItem> RegisterWorktreeAsync(RegisterWorktreeRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Path))
            throw new ArgumentException("Worktree path must not be empty.");

        var repo = await _context.FindRepoAsync(request.RepositoryId, cancellationToken);
        if (repo is null)
            throw new InvalidOperationException($"Repository {request.RepositoryId} not found.");

        var headSha = await _gitEngine.GetHeadShaAsync(request.Path, cancellationToken);
        // Looking the row up by path makes registration repeatable: a second call for the same
        // path updates the existing row through ApplyRegistration instead of adding a duplicate.
        var existing = await _worktrees.FindByPathAsync(request.Path, cancellationToken);

        // Both the new-row path and the update path receive this same record, so they store
        // identical values from the request.
        var registration = new WorktreeRegistration(
            RepositoryId: request.RepositoryId,
            BranchName: request.BranchName,
            HeadSha: Sha.FromNullable(headSha),
            Purpose: request.Purpose,
            BaseBranch: request.BaseBranch,
            HarnessKind: request.HarnessKind,
            HarnessCommand: request.HarnessCommand,
            ClaudeProfileId: request.ClaudeProfileId,
            SourceIssue: request.SourceIssue,
            InitialPrompt: request.InitialPrompt);

        Worktree entity;
        if (existing is null)
        {
            entity = Worktree.Register(request.Path, registration, DateTime.UtcNow);
            _worktrees.Add(entity);
        }
        else
        {
            entity = existing;
            entity.ApplyRegistration(registration);
        }

        await _uow.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Registered existing worktree at {Path} for repo {RepoId}", request.Path, request.RepositoryId);
        return ToListItem(entity);
    }

    /// <summary>
    /// Returns false without saving when either argument is blank, when no row has that path, or
    /// when TryRecordHarnessKind declines the value. Only a recorded change is saved and logged,
    /// and only that case returns true.
    /// </summary>
    public async Task<bool> BackfillHarnessKindAsync(string worktreePath, string harnessKind, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath) || string.IsNullOrWhiteSpace(harnessKind))
            return false;

        var wt = await _worktrees.FindByPathAsync(worktreePath, cancellationToken);
        if (wt is null || !wt.TryRecordHarnessKind(harnessKind))
            return false;

        await _uow.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Backfilled harness {Harness} for worktree {Path}", harnessKind, worktreePath);
        return true;
    }

    /// <summary>
    /// The two purpose checks split WorktreePurpose into separate flags. Agent sets
    /// IsAgentWorkspace, FolderSession sets IsFolderSession, and any other purpose leaves both
    /// false.
    /// </summary>
    private static WorktreeListItem ToListItem(Worktree entity)
    {
        return new WorktreeListItem(
            entity.Id,
            entity.RepositoryId,
            entity.Path,
            entity.BranchName,
            entity.HeadSha,
            entity.IsPrimary,
            entity.IsLocked,
            entity.LockReason,
            entity.IsPrunable,
            entity.PrunableReason,
            entity.LastActivityAt,
            entity.LastActivityAt,
            IsAgentWorkspace: entity.Purpose == WorktreePurpose.Agent,
            SourceIssueNumber: entity.SourceIssueNumber,
            SourceIssueTitle: entity.SourceIssueTitle,
            HarnessKind: entity.HarnessKind,
            CloudSessionId: entity.CloudSessionId,
            CloudSessionUrl: entity.CloudSessionUrl,
            IsFolderSession: entity.Purpose == WorktreePurpose.FolderSession);
    }

    /// <summary>
    /// This is off unless the workspace.updateBaseBranchOnCreate setting is true. When it is off,
    /// creation forks from wherever the local base ref already points.
    /// </summary>
    private async Task TryRefreshBaseBranchAsync(Guid repositoryId, string baseBranch, CancellationToken cancellationToken)
    {
        if (!await _settings.GetBoolAsync("workspace.updateBaseBranchOnCreate", false, cancellationToken))
            return;

        // Fetch only moves remote-tracking refs and never touches a working tree, so this is safe
        // even while the repository's main checkout has uncommitted changes.
        try
        {
            // The fetch runs with CancellationToken.None, so once started it completes even if
            // creation is cancelled. The sync-state read that follows still honours the caller's
            // token.
            await _syncService.FetchAsync(repositoryId, CancellationToken.None);
            var state = await _syncService.GetBranchSyncStateAsync(repositoryId, baseBranch, cancellationToken);
            // Nothing is moved when the sync state reports that the branch is not behind.
            if (!state.IsBehind)
                return;
            // Advancing the ref is enough: the new worktree forks from it, and Zensavex never parks
            // users on the main checkout, so checking the base branch out there would only disturb
            // whatever is there (and fail on a dirty checkout).
            await _syncService.FastForwardBranchAsync(repositoryId, baseBranch);
            // Behind comes from the state read before the fast-forward, so it logs how many
            // commits the branch moved, for example 3 when three new commits were fetched.
            _logger.LogInformation("Fast-forwarded base branch {Branch} by {Behind} commit(s) before creating a worktree in repository {RepoId}",
                baseBranch, state.Behind, repositoryId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so creation stops. Any other failure is logged and
            // swallowed, so a stale base still lets the worktree be created from the local ref.
            throw;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not update base branch {Branch} before creating a worktree in repository {RepoId}", baseBranch, repositoryId);
        }
    }

    /// <summary>
    /// Prefers the branch checked out in the main checkout, for example "develop" if that is where
    /// the user is parked. It falls back to repo.DefaultBranch when there is no main checkout, when
    /// the current branch comes back blank, or when resolution throws. It returns null when the
    /// default branch is blank too.
    /// </summary>
    private async Task<string?> ResolveForkPointBranchAsync(Repository repo, CancellationToken cancellationToken)
    {
        try
        {
            var mainCheckoutPath = await _mainCheckout.ResolveMainCheckoutPathAsync(repo.Id, cancellationToken);
            if (mainCheckoutPath is not null)
            {
                var current = await _gitEngine.GetCurrentBranchAsync(mainCheckoutPath, cancellationToken);
                if (!string.IsNullOrWhiteSpace(current))
                    return current;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Any other error only triggers the default-branch fallback
            // below.
            throw;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not resolve the fork point for repository {RepoId}", repo.Id);
        }

        return string.IsNullOrWhiteSpace(repo.DefaultBranch) ? null : repo.DefaultBranch;
    }

    /// <summary>
    /// Lists branches from the repository's canonical path, not from a worktree path.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListBranchesAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _context.FindRepoPathAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException($"Repository {repositoryId} not found.");
        return await _gitEngine.ListBranchesAsync(path, cancellationToken);
    }

    /// <summary>
    /// Only the path lookup honours the caller's token. The commit itself always uses the fixed
    /// message "Initial commit".
    /// </summary>
    public async Task CreateInitialCommitAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _context.FindRepoPathAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException($"Repository {repositoryId} not found.");

        // No CancellationToken on purpose: once the button is pressed, the commit lands. A
        // cancelled-but-still-committed root would strand the repository in a different state
        // from what the UI reports.
        await _gitEngine.CreateInitialCommitAsync(path, "Initial commit", CancellationToken.None);
        _logger.LogInformation("Recorded an empty initial commit in repository {RepoId}", repositoryId);
    }

    /// <summary>
    /// History, graph and diff queries go unchanged to the inspection service, which resolves ids
    /// itself.
    /// </summary>
    public Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string sourceRef, int limit, CancellationToken cancellationToken = default)
        => _commitInspectionService.ListCommitsAsync(worktreeId, sourceRef, limit, cancellationToken);

    public Task<IReadOnlyList<Zensavex.Domain.Graph.CommitGraphRow>> GetGraphAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetGraphAsync(worktreeId, limit, cancellationToken);

    public Task<IReadOnlyList<Zensavex.Domain.Graph.CommitGraphRow>> GetRepositoryGraphAsync(Guid repositoryId, int limit, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetRepositoryGraphAsync(repositoryId, limit, cancellationToken);

    /// <summary>
    /// Builds the branch picker with the current branch first, then every other local branch in the
    /// engine's order. Branches are listed from the canonical repository path, but the current
    /// branch is read from this worktree's path, because each worktree has its own HEAD.
    /// </summary>
    public async Task<IReadOnlyList<BranchSwitchOption>> GetBranchSwitchOptionsAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        var repoPath = wt.Repository.CanonicalPath;

        var branches = await _gitEngine.ListBranchesAsync(repoPath, cancellationToken);
        var current = await _gitEngine.GetCurrentBranchAsync(wt.Path, cancellationToken);

        // Branches another worktree has checked out — it holds the lock, so git refuses to switch
        // onto these. Surfacing its name stops folder sessions presenting that as a git failure.
        var worktrees = await _gitEngine.ListWorktreesAsync(repoPath, cancellationToken);
        // Ordinal keys plus TryAdd keep the first worktree seen for each branch name. Bare and
        // detached entries are skipped because they hold no branch.
        var lockedElsewhere = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var w in worktrees.Where(w => !w.IsBare && !w.IsDetached && !string.IsNullOrEmpty(w.BranchName)))
            lockedElsewhere.TryAdd(w.BranchName!, w.Path);

        var options = new List<BranchSwitchOption>(branches.Count);
        // A detached or unreadable HEAD produces no current entry, so every branch is then offered
        // as a non-current option.
        if (!string.IsNullOrEmpty(current))
            options.Add(new BranchSwitchOption(current, IsCurrent: true, CheckedOutAt: null));

        foreach (var b in branches)
        {
            // The current branch is skipped here so it does not appear twice.
            if (string.Equals(b, current, StringComparison.Ordinal))
                continue;
            // GetValueOrDefault yields null for a branch no worktree holds. If "feature/x" is
            // checked out at /wt/x, its option carries /wt/x, which is how the picker can show
            // where the branch is held.
            options.Add(new BranchSwitchOption(b, IsCurrent: false,
                CheckedOutAt: lockedElsewhere.GetValueOrDefault(b)));
        }

        return options;
    }

    /// <summary>
    /// Blank names are rejected, and so are names starting with '-', so the value cannot be read by
    /// git as a command-line flag.
    /// </summary>
    public async Task<BranchSwitchOutcome> SwitchBranchAsync(Guid worktreeId, string branchName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(branchName) || branchName.StartsWith('-'))
            throw new ArgumentException("Pick a local branch to switch to.", nameof(branchName));

        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");

        // Agent workspaces are refused before any git call or save.
        if (wt.Purpose == WorktreePurpose.Agent)
            throw new InvalidOperationException("An agent workspace stays on its own branch. Create another workspace to work on a different branch.");

        // A folder session checks out its own branch inside its folder's checkout, which in a
        // mixed-folder workspace is shared with every other folder — switching there would
        // re-branch those siblings out from under them. Only the repository's main checkout,
        // where Zensavex parks users, is switchable.
        if (!wt.IsPrimary && !await _mainCheckout.IsMainCheckoutAsync(worktreeId, cancellationToken))
            throw new InvalidOperationException("Zensavex can only switch the branch of this repository's main checkout.");

        // The comparison is ordinal. If the target is already current, the method returns Clean
        // without running a checkout.
        var current = await _gitEngine.GetCurrentBranchAsync(wt.Path, cancellationToken);
        if (string.Equals(current, branchName, StringComparison.Ordinal))
        {
            // The row can trail reality (a switch applied outside Zensavex); heal it without
            // pretending we switched anything.
            if (!string.Equals(wt.BranchName, branchName, StringComparison.Ordinal))
            {
                // The healing save uses CancellationToken.None, so the corrected branch and SHA
                // are written even if the caller cancels partway through.
                var parkedSha = await _gitEngine.GetHeadShaAsync(wt.Path, CancellationToken.None);
                wt.RecordBranchSwitched(branchName, Sha.FromNullable(parkedSha), DateTime.UtcNow);
                await _uow.SaveChangesAsync(CancellationToken.None);
            }
            return BranchSwitchOutcome.Clean;
        }

        // A sibling may have been the design point (a ticket workspace's forks-from can be one
        // Zensavex parked). Demote it as part of the switch rather than waiting for the next park —
        // that path runs off the git-operation pipeline, which is exactly where a save racing
        // the checkout would interleave.
        if (!wt.IsPrimary && wt.DesignateMainCheckout())
            await _uow.SaveChangesAsync(CancellationToken.None);

        // warning stays null after a clean switch. It holds git's error message when the checkout
        // landed but git still exited non-zero.
        string? warning = null;
        try
        {
            // The checkout runs with CancellationToken.None, so a started switch is not
            // interrupted and the row update below always follows it.
            await _gitEngine.SwitchBranchAsync(wt.Path, branchName, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not ArgumentException and not OperationCanceledException)
        {
            // `git checkout` execs a `post-checkout` hook at the end, and a failing hook surfaces
            // as a non-zero exit even though the checkout itself succeeded. Zensavex's FileWatcher
            // installs exactly such a hook, so without the recovery below the first switch off a
            // never-before-switched branch always failed despite moving the worktree. Re-read
            // reality: off the requested branch is a genuine failure, on it is a warning.
            string? after = null;
            // If the probe fails, after stays null. null never equals the validated, non-blank
            // branch name, so the original error is rethrown.
            try { after = await _gitEngine.GetCurrentBranchAsync(wt.Path, CancellationToken.None); }
            catch (Exception probeError) when (probeError is not OperationCanceledException) { }
            // The bare throw rethrows the original git exception with its stack trace, not the
            // probe's.
            if (!string.Equals(after, branchName, StringComparison.Ordinal))
                throw;
            warning = ex.Message;
            _logger.LogWarning(ex, "Switched {Path} to {Branch}, but git exited non-zero (post-checkout hook?)", wt.Path, branchName);
        }

        // HEAD is re-read after the switch, and the record-and-save steps also ignore
        // cancellation, so the stored branch and SHA match the checkout git just made.
        var headSha = await _gitEngine.GetHeadShaAsync(wt.Path, CancellationToken.None);
        wt.RecordBranchSwitched(branchName, Sha.FromNullable(headSha), DateTime.UtcNow);
        await _uow.SaveChangesAsync(CancellationToken.None);
        // "(detached)" labels the log entry when there was no branch before the switch.
        _logger.LogInformation("Switched {Path} from {Old} to {New}", wt.Path, current ?? "(detached)", branchName);
        return new BranchSwitchOutcome(warning);
    }

    public Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(Guid worktreeId, string relativePath, int limit, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetFileHistoryAsync(worktreeId, relativePath, limit, cancellationToken);

    public Task<IReadOnlyList<PrChangedFile>> GetCommitChangedFilesAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetCommitChangedFilesAsync(worktreeId, sha, cancellationToken);

    public Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, string filePath, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetCommitFileDiffAsync(worktreeId, sha, filePath, cancellationToken);

    public Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetCommitFileDiffAsync(worktreeId, sha, filePaths, cancellationToken);

    public Task<IReadOnlyList<BlameLine>> BlameAsync(Guid worktreeId, string relativePath, string? rev = null, CancellationToken cancellationToken = default)
        => _commitInspectionService.BlameAsync(worktreeId, relativePath, rev, cancellationToken);

    /// <summary>
    /// Push, publish, pull and fetch go unchanged to the sync service.
    /// </summary>
    public Task PushAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.PushAsync(worktreeId, cancellationToken);

    public Task PublishBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.PublishBranchAsync(worktreeId, cancellationToken);

    /// <summary>
    /// Reads the branch live from git rather than the stored BranchName, so it reflects switches
    /// made outside this service.
    /// </summary>
    public async Task<string?> GetCurrentBranchAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        return await _gitEngine.GetCurrentBranchAsync(path, cancellationToken);
    }

    public Task ForcePushWithLeaseAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.ForcePushWithLeaseAsync(worktreeId, cancellationToken);

    public Task PullAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.PullAsync(worktreeId, cancellationToken);

    public Task PullAsync(Guid worktreeId, PullStrategy strategy, CancellationToken cancellationToken = default)
        => _syncService.PullAsync(worktreeId, strategy, cancellationToken);

    public Task<BranchComparison> CompareBranchesAsync(Guid worktreeId, string baseRef, string headRef, CancellationToken cancellationToken = default)
        => _commitInspectionService.CompareBranchesAsync(worktreeId, baseRef, headRef, cancellationToken);

    public Task<string> GetFileDiffBetweenRefsAsync(Guid worktreeId, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetFileDiffBetweenRefsAsync(worktreeId, baseRef, headRef, filePath, cancellationToken);

    public Task<WorkspaceReview> GetWorkspaceReviewAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetWorkspaceReviewAsync(worktreeId, cancellationToken);

    public Task<WorkspaceReview> GetWorkspaceReviewSinceAsync(Guid worktreeId, Sha baselineCommit, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetWorkspaceReviewSinceAsync(worktreeId, baselineCommit, cancellationToken);

    public Task<PrPrefill> GetPrPrefillAsync(Guid worktreeId, string? agentSessionTitle, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetPrPrefillAsync(worktreeId, agentSessionTitle, cancellationToken);

    public Task<string> GetWorkspaceReviewDiffAsync(Guid worktreeId, int maxChars, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetWorkspaceReviewDiffAsync(worktreeId, maxChars, cancellationToken);

    public Task<string> GetWorkspaceReviewFileDiffAsync(Guid worktreeId, string refName, string filePath, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetWorkspaceReviewFileDiffAsync(worktreeId, refName, filePath, whitespace, cancellationToken);

    public Task FetchAsync(Guid repositoryId, CancellationToken cancellationToken = default)
        => _syncService.FetchAsync(repositoryId, cancellationToken);

    public Task FetchFromWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.FetchFromWorktreeAsync(worktreeId, cancellationToken);

    public Task<AheadBehind> GetAheadBehindAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.GetAheadBehindAsync(worktreeId, cancellationToken);

    public Task<BranchSyncState> GetBranchSyncStateAsync(Guid repositoryId, string branchName, CancellationToken cancellationToken = default)
        => _syncService.GetBranchSyncStateAsync(repositoryId, branchName, cancellationToken);

    public Task<BranchSyncState> FastForwardBranchAsync(Guid repositoryId, string branchName)
        => _syncService.FastForwardBranchAsync(repositoryId, branchName);

    public Task<string> GetFileDiffAsync(Guid worktreeId, string relativePath, bool cached, WhitespaceMode whitespace = WhitespaceMode.None, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetFileDiffAsync(worktreeId, relativePath, cached, whitespace, cancellationToken);

    public Task<string> GetUntrackedFileDiffAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetUntrackedFileDiffAsync(worktreeId, relativePath, cancellationToken);

    /// <summary>
    /// The order matters. The folder-session and main-checkout guards run before any disk change.
    /// The checkout is removed before the branch is deleted, because git will not delete a branch
    /// that is still checked out in a worktree. The row is removed last, so a disk removal that
    /// throws leaves it in place.
    /// </summary>
    public async Task<WorktreeDeleteResult> DeleteWorktreeAsync(Guid worktreeId, bool deleteLocalBranch = false, bool forceBranchDelete = false, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        RefuseFolderSessionWorktree(wt);

        // IsPrimary is tested first, so the resolver call is skipped for the primary row.
        if (wt.IsPrimary || await _mainCheckout.IsMainCheckoutAsync(worktreeId, cancellationToken))
            throw new InvalidOperationException("Cannot delete the repository's main checkout.");

        var repoPath = wt.Repository.CanonicalPath;

        var removal = await WorktreeRemoval.RemoveFromDiskAsync(_gitEngine, _logger, repoPath, wt.Path,
            _appPaths.RepositoriesRoot, cancellationToken);

        // Deleting the branch is optional and best-effort. Any failure, such as git refusing an
        // unmerged branch when forceBranchDelete is false, is logged, and the worktree deletion
        // still completes.
        if (deleteLocalBranch && !string.IsNullOrEmpty(wt.BranchName))
        {
            try
            {
                var branches = await _gitEngine.ListBranchesAsync(repoPath, cancellationToken);
                // Checking the branch list first avoids a git error when the branch is already
                // gone.
                if (branches.Contains(wt.BranchName))
                    await RunDeleteBranchAsync(repoPath, wt.BranchName, forceBranchDelete, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete local branch {Branch} after removing worktree", wt.BranchName);
            }
        }

        // The row is removed and saved only after disk removal returned. The removal result goes
        // back to the caller, so the caller can see how the disk step went.
        await _worktrees.RemoveAsync(wt, cancellationToken);
        await _uow.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Deleted worktree {Path} ({Outcome})", wt.Path, removal.Outcome);
        return removal;
    }

    /// <summary>
    /// Names containing any whitespace, such as "my branch", are rejected here; every other naming
    /// rule is left to git.
    /// </summary>
    public async Task RenameBranchAsync(Guid worktreeId, string newName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(newName) || newName.Any(char.IsWhiteSpace))
            throw new ArgumentException("Branch name must be non-empty and contain no whitespace.", nameof(newName));

        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        RefuseFolderSessionWorktree(wt);
        if (string.IsNullOrEmpty(wt.BranchName))
            throw new InvalidOperationException("Check out a branch in this workspace before renaming it.");
        // Renaming a branch to its current name returns with no git call and no save.
        if (string.Equals(wt.BranchName, newName, StringComparison.Ordinal))
            return;

        var repoPath = wt.Repository.CanonicalPath;
        var oldName = wt.BranchName;

        // Git renames first, so if git refuses the new name, the stored BranchName stays
        // unchanged.
        await _gitEngine.RenameBranchAsync(repoPath, oldName, newName, cancellationToken);

        wt.RenameBranch(newName);
        await _uow.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Renamed branch {Old} → {New} in worktree {Path}", oldName, newName, wt.Path);
    }

    /// <summary>
    /// A worktree with no branch counts as merged. The default branch is chosen from the stored
    /// default, then the main checkout's current branch, then git's own default, and finally the
    /// literal "main".
    /// </summary>
    public async Task<bool> IsBranchMergedIntoDefaultAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");

        if (string.IsNullOrEmpty(wt.BranchName))
            return true;

        var repo = wt.Repository;
        var repoPath = repo.CanonicalPath;
        var defaultBranch = repo.DefaultBranch;
        if (string.IsNullOrWhiteSpace(defaultBranch))
        {
            var mainCheckout = await _mainCheckout.ResolveMainCheckoutPathAsync(repo.Id, cancellationToken);
            if (mainCheckout is not null)
                defaultBranch = await _gitEngine.GetCurrentBranchAsync(mainCheckout, cancellationToken);
        }
        if (string.IsNullOrWhiteSpace(defaultBranch))
            defaultBranch = await _gitEngine.GetDefaultBranchAsync(repoPath, cancellationToken);
        if (string.IsNullOrWhiteSpace(defaultBranch))
            defaultBranch = "main";

        // A branch that is itself the default is reported as merged.
        if (string.Equals(wt.BranchName, defaultBranch, StringComparison.Ordinal))
            return true;

        // Local base first (no fetch); fall through to each configured remote's copy of the
        // default branch so a merge that only reached the remote is still detected.
        var baseRefs = new List<string> { defaultBranch };
        // With remotes origin and upstream and a default of main, the refs tried are main,
        // origin/main and upstream/main, in that order, and the first merged result returns true.
        var remotes = await _gitEngine.GetRemotesAsync(repoPath, cancellationToken);
        foreach (var remote in remotes)
            baseRefs.Add($"{remote.Name}/{defaultBranch}");

        foreach (var baseRef in baseRefs)
        {
            try
            {
                // A failing check against one ref, for example a remote with no copy of the
                // default branch, is logged at debug level and the next ref is tried. The method
                // returns false only after every ref has been tried.
                if (await _gitEngine.IsBranchMergedAsync(repoPath, wt.BranchName!, baseRef, cancellationToken))
                    return true;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Merged check against {BaseRef} skipped", baseRef);
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike the default-branch check, this returns false when there is no branch, no recorded
    /// base, or the branch is its own base. It checks only the recorded base ref, never remote
    /// copies.
    /// </summary>
    public async Task<bool> IsBranchMergedIntoBaseAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");

        var baseRef = wt.BaseBranch;
        if (string.IsNullOrEmpty(wt.BranchName) || string.IsNullOrWhiteSpace(baseRef) || string.Equals(wt.BranchName, baseRef, StringComparison.Ordinal))
            return false;

        try
        {
            // Errors other than cancellation are logged at debug level and reported as not merged.
            return await _gitEngine.IsBranchMergedAsync(wt.Repository.CanonicalPath, wt.BranchName, baseRef, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Merged check against the recorded base {BaseRef} skipped", baseRef);
            return false;
        }
    }

    /// <summary>
    /// The git lock is taken first. MarkLocked and the save run only if git succeeds, so the stored
    /// lock state is never ahead of git.
    /// </summary>
    public async Task LockWorktreeAsync(Guid worktreeId, string? reason = null, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        await _gitEngine.LockWorktreeAsync(wt.Repository.CanonicalPath, wt.Path, reason, cancellationToken);
        wt.MarkLocked(reason);
        await _uow.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Refuses a worktree held by a live folder session before touching git. The row is updated
    /// only after git unlocks.
    /// </summary>
    public async Task UnlockWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _worktrees.FindWithRepositoryAsync(worktreeId, cancellationToken)
            ?? throw new InvalidOperationException("Workspace not found. Refresh and try again.");
        RefuseFolderSessionWorktree(wt);
        await _gitEngine.UnlockWorktreeAsync(wt.Repository.CanonicalPath, wt.Path, cancellationToken);
        wt.MarkUnlocked();
        await _uow.SaveChangesAsync(cancellationToken);
    }

    // Folder sessions are registered as git worktrees for checkout isolation, so the generic
    // lifecycle ops reach this service with their id — but the pane, its checkout, and its
    // sidebar row are jointly owned by the session's lease.
    private void RefuseFolderSessionWorktree(Worktree wt)
    {
        // Throws when a live session holds this path. The folder path returned through the out
        // parameter is passed to the exception.
        if (Services.FolderSessions.FolderSessionGuards.IsHeldByLiveSession(_appPaths.DataRoot, wt.Path, out var folderPath))
            throw new Services.FolderSessions.FolderSessionOwnsWorktreeException(folderPath);
    }

    /// <summary>
    /// Git's prune runs first to drop stale worktree entries. Then every row whose path git no
    /// longer lists is removed. Paths are compared ignoring case, so C:\Repo\wt and c:\repo\wt
    /// count as the same path. All removals are committed in one save.
    /// </summary>
    public async Task PruneWorktreesAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var repo = await _context.FindRepoAsync(repositoryId, cancellationToken)
            ?? throw new InvalidOperationException($"Repository {repositoryId} not found.");

        await _gitEngine.PruneWorktreesAsync(repo.CanonicalPath, cancellationToken);

        var live = await _gitEngine.ListWorktreesAsync(repo.CanonicalPath, cancellationToken);
        var livePaths = live.Select(w => w.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var rows = await _worktrees.ListForRepositoryAsync(repositoryId, cancellationToken);
        foreach (var row in rows)
        {
            if (!livePaths.Contains(row.Path))
                await _worktrees.RemoveAsync(row, cancellationToken);
        }

        await _uow.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The patch text is applied exactly as given; selecting and shaping the hunk is the caller's
    /// job.
    /// </summary>
    public async Task StageHunkAsync(Guid worktreeId, string patchContent, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        await _gitEngine.StageHunkAsync(wt, patchContent, cancellationToken);
    }

    /// <summary>
    /// Re-reads the unstaged diff and picks the hunk by index, so the discarded patch always comes
    /// from the file's current state. If the file changed and the index no longer exists, for
    /// example index 2 when only two hunks remain, the caller is asked to refresh.
    /// </summary>
    public async Task DiscardHunkAsync(Guid worktreeId, string relativePath, int hunkIndex, CancellationToken cancellationToken = default)
    {
        var wt = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        var diff = await _gitEngine.GetFileDiffAsync(wt, relativePath, cached: false, WhitespaceMode.None, cancellationToken);
        var hunks = DiffHunkParser.ParseHunks(diff);

        if (hunkIndex < 0 || hunkIndex >= hunks.Count)
            throw new InvalidOperationException("That hunk is no longer available. Refresh the diff and try again.");

        await _gitEngine.DiscardHunkAsync(wt, hunks[hunkIndex].ToApplicablePatch(), cancellationToken);
    }

    public Task<string?> GetLastCommitMessageAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _commitService.GetLastCommitMessageAsync(worktreeId, cancellationToken);

    public Task AmendCommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
        => _commitService.AmendCommitAsync(worktreeId, message, cancellationToken);

    /// <summary>
    /// Appends a trimmed pattern to the .gitignore at the worktree root, creating the file if it is
    /// missing. A line that already equals the pattern after trimming is left alone, so repeated
    /// calls add the pattern only once.
    /// </summary>
    public async Task AddToGitignoreAsync(Guid worktreeId, string line, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(line))
            throw new ArgumentException("Ignore pattern must not be empty.", nameof(line));

        var worktreePath = await RequireWorktreePathAsync(worktreeId, cancellationToken);
        var gitignorePath = Path.Combine(worktreePath, ".gitignore");
        var entry = line.Trim();

        var existing = File.Exists(gitignorePath)
            ? await File.ReadAllLinesAsync(gitignorePath, cancellationToken)
            : [];
        if (existing.Any(l => string.Equals(l.Trim(), entry, StringComparison.Ordinal)))
            return;

        // A separating newline is written only when the last line read back is non-empty. An empty
        // file, or one whose last line read back is blank, gets none.
        var needsLeadingNewline = existing.Length > 0 && existing[^1].Length > 0;
        await File.AppendAllTextAsync(gitignorePath, (needsLeadingNewline ? "\n" : string.Empty) + entry + "\n", cancellationToken);
    }

    /// <summary>
    /// Diff, signature, blob and contributor queries go to the inspection service, and
    /// remote-presence checks go to the sync service.
    /// </summary>
    public Task<string> GetStagedDiffAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetStagedDiffAsync(worktreeId, cancellationToken);

    public Task<bool> IsHeadOnRemoteAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _syncService.IsHeadOnRemoteAsync(worktreeId, cancellationToken);

    public Task<bool> IsCommitOnRemoteAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default)
        => _syncService.IsCommitOnRemoteAsync(worktreeId, sha, cancellationToken);

    public Task UndoLastCommitAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _commitService.UndoLastCommitAsync(worktreeId, cancellationToken);

    public Task<IReadOnlyList<Zensavex.Domain.Dto.CommitSignatureStatus>> GetSignatureStatusesAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetSignatureStatusesAsync(worktreeId, limit, cancellationToken);

    public Task<byte[]> GetFileBlobAsync(Guid worktreeId, string rev, string relativePath, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetFileBlobAsync(worktreeId, rev, relativePath, cancellationToken);

    public Task<IReadOnlyList<string>> GetContributorsAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _commitInspectionService.GetContributorsAsync(worktreeId, cancellationToken);

    /// <summary>
    /// Branch deletion after a worktree is removed goes through this single call into the engine.
    /// </summary>
    private Task RunDeleteBranchAsync(string repoPath, string branchName, bool force, CancellationToken cancellationToken)
        => _gitEngine.DeleteBranchAsync(repoPath, branchName, force, cancellationToken);

    /// <summary>
    /// Every path-based method in this service resolves its worktree path through this one helper.
    /// </summary>
    private Task<string> RequireWorktreePathAsync(Guid worktreeId, CancellationToken cancellationToken)
        => _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);

    /// <summary>
    /// Example: a file that was staged and then edited again has an index code and a worktree code
    /// of Modified, so both flags are true. Untracked and unmerged entries never count as staged,
    /// whatever their index code, and hasModified looks only at the worktree code.
    /// </summary>
    private static WorktreeFileStatusItem MapStatusItem(WorktreeFileStatus s)
    {
        // A path staged and edited again headlines as modified (the pane shows both reasons),
        // but it is still in the index: the staged listing has to agree with the view it feeds.
        var hasStaged = s.IndexStatus != FileStatusCode.Unmodified && !s.IsUntracked && !s.IsUnmerged;
        var hasModified = s.WorktreeStatus != FileStatusCode.Unmodified;

        return new WorktreeFileStatusItem(s.Path, s.OriginalPath, s.IndexStatus, s.WorktreeStatus, s.IsUntracked, s.IsUnmerged, hasStaged, hasModified);
    }
}

using Zensavex.Application.Dto;
using Zensavex.Application.Events;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Owns Zensavex's terminal/shell worktrees. A terminal worktree gets a scratch
/// branch and lives in a numbered slot under the repository's <c>terminals</c>
/// folder.
///
/// Regular terminal worktrees are created and registered through
/// <see cref="IWorktreeService"/>. Speculative ones are created directly through
/// <see cref="IGitEngine"/>, marked by a sidecar file, and later either adopted
/// (registered) or discarded.
/// </summary>
public class TerminalWorktreeService : ITerminalWorktreeService
{
    private readonly IGitContextResolver _context;
    private readonly IGitEngine _gitEngine;
    private readonly IWorktreeService _worktrees;
    private readonly IWorktreeCarryoverService _carryover;
    private readonly IAppPaths _appPaths;
    private readonly ILogger<TerminalWorktreeService> _logger;

    public TerminalWorktreeService(
        IGitContextResolver context,
        IGitEngine gitEngine,
        IWorktreeService worktrees,
        IWorktreeCarryoverService carryover,
        IAppPaths appPaths,
        ILogger<TerminalWorktreeService> logger)
    {
        _context = context;
        _gitEngine = gitEngine;
        _worktrees = worktrees;
        _carryover = carryover;
        _appPaths = appPaths;
        _logger = logger;
    }

    public async Task<string> CreateTerminalWorktreeAsync(
        Guid repositoryId,
        string? baseBranch = null,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        CloudSessionRef? cloudSession = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default)
    {
        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);

        var resolvedBase = await ResolveBaseBranchAsync(repo.CanonicalPath, repo.DefaultBranch, baseBranch, cancellationToken);

        // The folder is the repository's next free terminal slot, and the scratch
        // branch is named after it.
        var (targetPath, branchName) = PrepareSlot(repositoryId);

        var created = await _worktrees.CreateWorktreeAsync(
            new CreateWorktreeRequest(
                repositoryId,
                targetPath,
                branchName,
                CreateNewBranch: true,
                BaseBranch: resolvedBase,
                TicketRef: null,
                WorktreePurpose.Agent,
                sourceIssue,
                harnessKind,
                harnessCommand,
                cloudSession,
                claudeProfileId,
                initialPrompt),
            cancellationToken);

        _logger.LogInformation(
            "Created terminal worktree at {Path} on branch {Branch} for repo {RepoId}",
            created.Path, branchName, repositoryId);

        return created.Path;
    }

    public async Task<string> CreateTerminalWorktreeForPrAsync(
        Guid repositoryId,
        PrCheckoutIntent checkout,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default)
    {
        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);

        // Same disk layout as any terminal worktree; the folder is the repository's
        // next terminal slot.
        var (targetPath, slotBranch) = PrepareSlot(repositoryId);

        // Fetch the remote before inspecting the clone. Best-effort: an offline
        // clone can still check out whatever remote refs it already has.
        try
        {
            await _gitEngine.FetchAsync(repo.CanonicalPath, checkout.RemoteName, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Pre-checkout fetch of {Remote} failed for repo {RepoId}",
                checkout.RemoteName, repositoryId);
        }

        // Branches are listed after the fetch, but the fetch only updates remote-tracking refs, so
        // the local list is the same either way.
        var localBranches = await _gitEngine.ListBranchesAsync(repo.CanonicalPath, cancellationToken);

        // Check out the PR's own branch when there is one and nothing local already
        // carries that name, so the user lands on a branch with its real name.
        // Otherwise fall back to the slot branch — either because there is no PR
        // branch to speak of, or because a local branch of the same name exists,
        // where borrowing it would clash.
        string? branchName = null;
        string? preferred = checkout.PreferredBranch;
        // Branch names are compared ordinally, so names differing only in case count as distinct.
        if (!string.IsNullOrWhiteSpace(preferred)
            && !localBranches.Contains(preferred, StringComparer.Ordinal))
        {
            try
            {
                await _gitEngine.FetchRefAsync(
                    repo.CanonicalPath,
                    checkout.RemoteName,
                    checkout.SourceRef + ":refs/heads/" + preferred,
                    cancellationToken);
                branchName = preferred;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The PR head could not be fetched into its own branch name: the
                // slot branch is tried instead.
                _logger.LogWarning(ex,
                    "Fetching PR #{ExternalId} head into branch {Branch} failed; retrying on {Slot}",
                    checkout.ExternalId, preferred, slotBranch);
            }
        }

        if (branchName == null)
        {
            // This fetch is not wrapped, so a failure here aborts creation after the slot was
            // allocated and no worktree was made.
            await _gitEngine.FetchRefAsync(
                repo.CanonicalPath,
                checkout.RemoteName,
                checkout.SourceRef + ":refs/heads/" + slotBranch,
                cancellationToken);
            branchName = slotBranch;
        }

        // The base is the local target branch when one exists, otherwise its
        // remote-tracking counterpart.
        string? resolvedBase = null;
        if (!string.IsNullOrWhiteSpace(checkout.TargetBranch))
        {
            // A null or blank target leaves the base null.
            resolvedBase = localBranches.Contains(checkout.TargetBranch, StringComparer.Ordinal)
                ? checkout.TargetBranch
                : checkout.RemoteName + "/" + checkout.TargetBranch;
        }

        // CreateBranch is false because the fetch above already created the local branch at the PR
        // head.
        var created = await _worktrees.CreateWorktreeAsync(
            new CreateWorktreeRequest(
                repositoryId,
                targetPath,
                branchName,
                CreateNewBranch: false,
                BaseBranch: resolvedBase,
                TicketRef: null,
                WorktreePurpose.Agent,
                sourceIssue,
                harnessKind,
                harnessCommand,
                CloudSession: null,
                claudeProfileId,
                initialPrompt),
            cancellationToken);

        // This is true only when the fetch into the PR's own branch name succeeded. A fall back to
        // the slot branch never matches, because the slot branch name differs from preferred.
        if (branchName == preferred)
        {
            // Best-effort: mark the PR branch as following its remote branch, but
            // only when the remote-tracking ref points at the commit that was
            // actually fetched into the local branch.
            try
            {
                var remoteSha = await _gitEngine.ResolveRefShaAsync(
                    repo.CanonicalPath, "refs/remotes/" + checkout.RemoteName + "/" + branchName, cancellationToken);
                var branchSha = await _gitEngine.ResolveRefShaAsync(
                    repo.CanonicalPath, "refs/heads/" + branchName, cancellationToken);

                // A null SHA means the ref is missing, for example when the remote branch is not
                // present locally. In that case no upstream is configured.
                if (remoteSha != null && branchSha != null &&
                    string.Equals(remoteSha, branchSha, StringComparison.Ordinal))
                {
                    await _gitEngine.SetConfigAsync(
                        repo.CanonicalPath, "branch." + branchName + ".remote", checkout.RemoteName, cancellationToken);
                    await _gitEngine.SetConfigAsync(
                        repo.CanonicalPath, "branch." + branchName + ".merge", "refs/heads/" + branchName, cancellationToken);
                }
                else
                {
                    _logger.LogInformation(
                        "Left PR branch {Branch} without an upstream: {Remote} does not carry it at the fetched head",
                        branchName, checkout.RemoteName);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Could not set upstream for PR branch {Branch}", branchName);
            }
        }

        _logger.LogInformation(
            "Created terminal worktree at {Path} on PR #{ExternalId} branch {Branch} for repo {RepoId}",
            created.Path, checkout.ExternalId, branchName, repositoryId);

        return created.Path;
    }

    // ----- speculative creation (swarm fan-out) -----

    public async Task<SpeculativeTerminalWorktree> CreateSpeculativeTerminalWorktreeAsync(
        Guid repositoryId,
        string? baseBranch = null,
        CancellationToken cancellationToken = default)
    {
        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);

        var resolvedBase = await ResolveBaseBranchAsync(repo.CanonicalPath, repo.DefaultBranch, baseBranch, cancellationToken);

        var (targetPath, branchName) = PrepareSlot(repositoryId);

        // The sidecar goes down before the folder does, so a crash part-way
        // through still leaves a claim the startup sweep can find.
        var sidecar = SidecarPathFor(targetPath);
        await File.WriteAllTextAsync(sidecar, branchName, cancellationToken);

        try
        {
            await _gitEngine.CreateWorktreeAsync(
                repo.CanonicalPath, targetPath, branchName, createBranch: true, resolvedBase, cancellationToken);
        }
        catch
        {
            // A failed git creation leaves no folder to claim, so the sidecar is removed before
            // the error propagates.
            TryDeleteSidecar(sidecar);
            throw;
        }

        // Files are carried over only after the worktree exists on disk.
        await _carryover.CarryFilesAsync(repositoryId, targetPath, cancellationToken);

        _logger.LogInformation(
            "Created speculative terminal worktree at {Path} on branch {Branch} (base {Base}) for repo {RepoId}",
            targetPath, branchName, resolvedBase, repositoryId);

        return new SpeculativeTerminalWorktree(repositoryId, targetPath, branchName, resolvedBase);
    }

    public async Task<string> AdoptSpeculativeTerminalWorktreeAsync(
        SpeculativeTerminalWorktree speculative,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default)
    {
        // If registration throws, the sidecar stays, so the startup sweep can still find and
        // discard the folder.
        await _worktrees.RegisterWorktreeAsync(
            new RegisterWorktreeRequest(
                speculative.RepositoryId,
                speculative.Path,
                speculative.BranchName,
                WorktreePurpose.Agent,
                speculative.BaseBranch,
                sourceIssue,
                harnessKind,
                harnessCommand,
                claudeProfileId,
                initialPrompt),
            cancellationToken);

        // Registration is what promotes this folder out of speculation, so the
        // sidecar goes only after it succeeds.
        TryDeleteSidecar(SidecarPathFor(speculative.Path));

        _logger.LogInformation(
            "Adopted speculative terminal worktree at {Path} on branch {Branch} for repo {RepoId}",
            speculative.Path, speculative.BranchName, speculative.RepositoryId);

        return speculative.Path;
    }

    public async Task DiscardSpeculativeTerminalWorktreeAsync(
        SpeculativeTerminalWorktree speculative,
        CancellationToken cancellationToken = default)
    {
        // Every failure except cancellation is logged and absorbed, so a discard never throws for
        // a partly removed worktree.
        try
        {
            var repo = await _context.ResolveRepoAsync(speculative.RepositoryId, cancellationToken);

            var removal = await WorktreeRemoval.RemoveFromDiskAsync(
                _gitEngine, _logger, repo.CanonicalPath, speculative.Path, _appPaths.RepositoriesRoot, cancellationToken);

            // forceDelete: a discarded speculative worktree keeps none of its work,
            // so the branch goes whether or not it is merged.
            try
            {
                await _gitEngine.DeleteBranchAsync(
                    repo.CanonicalPath, speculative.BranchName, force: true, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete speculative branch {Branch}", speculative.BranchName);
            }

            _logger.LogInformation(
                "Discarded speculative terminal worktree at {Path} ({Outcome})",
                speculative.Path, removal.Outcome);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Discarding speculative terminal worktree at {Path} failed", speculative.Path);
            // When resolving or removing through git fails, deleting the folder directly is the
            // fallback. It is limited to Zensavex's own slots.
            await TryDeleteOwnedFolderAsync(speculative.Path, cancellationToken);
        }

        // The sidecar is what lets the startup sweep finish an incomplete removal
        // later, so it goes only once the folder it owns is gone.
        DropSidecarIfFolderGone(speculative.Path);
    }

    /// <inheritdoc/>
    public async Task CleanupOrphanedSpeculativeWorktreesAsync(CancellationToken cancellationToken = default)
    {
        // Look through every repository's `terminals` directory for sidecars left
        // behind by an earlier run.
        string[] repoDirs;
        try
        {
            // A missing repositories root means nothing was ever created, so the sweep has nothing
            // to do.
            repoDirs = Directory.Exists(_appPaths.RepositoriesRoot)
                ? Directory.GetDirectories(_appPaths.RepositoriesRoot)
                : [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Speculative worktree sweep could not list {Root}", _appPaths.RepositoriesRoot);
            return;
        }

        var sidecars = new List<(string RepoDir, string Sidecar)>();
        foreach (var repoDir in repoDirs)
        {
            // Cancellation is checked between directories, because the listing itself does not
            // observe the token.
            cancellationToken.ThrowIfCancellationRequested();

            var terminalsDir = Path.Combine(repoDir, "terminals");
            if (!Directory.Exists(terminalsDir))
            {
                continue;
            }

            try
            {
                // Sidecars are collected for every repository before any is discarded, so listing
                // finishes before folders and sidecars start to be removed.
                sidecars.AddRange(Directory.GetFiles(terminalsDir, "*.speculative")
                    .Select(s => (repoDir, s)));
            }
            catch
            {
                // An unreadable terminals directory has nothing more it can tell us.
            }
        }

        foreach (var (repoDir, sidecar) in sidecars)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The sidecar sits beside its folder as "<folder>.speculative", so trimming the suffix
            // recovers the worktree path. For example, ".../terminals/3.speculative" gives
            // ".../terminals/3".
            var worktreePath = sidecar[..^".speculative".Length];
            var folder = Path.GetFileName(worktreePath);

            if (Guid.TryParse(Path.GetFileName(repoDir), out var repositoryId))
            {
                _logger.LogInformation("Sweeping orphaned speculative worktree at {Path}", worktreePath);
                // The branch name is rebuilt from the folder name, since the sidecar's text is not
                // read back. This matches the zensavex/terminal/<folder> naming that slots are
                // allocated with. The base is null because no caller needs it on discard.
                await DiscardSpeculativeTerminalWorktreeAsync(
                    new SpeculativeTerminalWorktree(repositoryId, worktreePath, "zensavex/terminal/" + folder, null),
                    cancellationToken);
                continue;
            }

            // No repository to discard against: delete the folder directly, then
            // its sidecar.
            try
            {
                // Used when the repository directory's name does not parse as a Guid, so there is
                // no repository to resolve and hand to the discard path.
                if (Directory.Exists(worktreePath))
                {
                    Directory.Delete(worktreePath, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Could not delete orphaned folder {Path}", worktreePath);
            }
            DropSidecarIfFolderGone(worktreePath);
        }
    }

    // ----- speculation helpers -----

    /// <summary>
    /// Resolves the branch a new terminal worktree is based on: the explicit base
    /// branch when one was given, otherwise the repository's detected default.
    /// </summary>
    private async Task<string?> ResolveBaseBranchAsync(
        string repoPath,
        string? repoDefaultBranch,
        string? baseBranch,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(baseBranch))
        {
            return baseBranch;
        }

        // An explicit base wins. Otherwise the default branch detected in the clone is used, then
        // the repository's stored default. The result may be null when neither is known.
        return await _gitEngine.GetDefaultBranchAsync(repoPath, cancellationToken) ?? repoDefaultBranch;
    }

    /// <summary>
    /// Allocates the repository's next free terminal slot: the folder a terminal
    /// worktree will live in and the scratch branch it will be checked out on —
    /// <c>zensavex/terminal/&lt;folder&gt;</c>.
    /// </summary>
    private (string Path, string Branch) PrepareSlot(Guid repositoryId)
    {
        return WorkspaceSlots.Allocate(_appPaths.RepositoriesRoot, repositoryId);
    }

    /// <summary>
    /// The sidecar that marks a terminal folder as owned by a speculative worktree
    /// awaiting adoption or discard (<see cref="WorkspaceSlots.SidecarPathFor"/>).
    ///
    /// It lives beside the folder, not inside it, so it does not show up as an
    /// untracked file in the worktree.
    /// </summary>
    private static string SidecarPathFor(string worktreePath) =>
        WorkspaceSlots.SidecarPathFor(worktreePath);

    /// <summary>
    /// Deletes a terminal folder when <c>git worktree remove</c> could not finish
    /// the job. Only Zensavex's own terminal slots are eligible, and the full path is
    /// used for the deletion.
    /// </summary>
    private async Task TryDeleteOwnedFolderAsync(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // A folder outside Zensavex's own slots is never deleted recursively, even when the path came
        // from a sidecar.
        if (!WorkspaceSlots.IsOwnedSlot(_appPaths.RepositoriesRoot, path))
        {
            _logger.LogWarning(
                "Left speculative folder {Path} in place: not a Zensavex workspace slot", path);
            return;
        }

        // The full path is used so the deletion does not depend on the current directory.
        var (deleted, error) = await WorktreeRemoval.DeleteFolderAsync(
            Path.GetFullPath(path), cancellationToken);
        if (!deleted)
        {
            _logger.LogWarning(
                "Could not delete speculative folder {Path}: {Error}", path, error);
        }
    }

    /// <summary>
    /// Removes a sidecar whose folder is already gone. While the folder still sits
    /// on disk the sidecar is kept, so the startup sweep can retry the removal.
    /// </summary>
    private void DropSidecarIfFolderGone(string worktreePath)
    {
        if (Directory.Exists(worktreePath))
        {
            _logger.LogWarning(
                "Kept the sidecar of speculative folder {Path}, which is still on disk, so the startup sweep retries it",
                worktreePath);
            return;
        }

        TryDeleteSidecar(SidecarPathFor(worktreePath));
    }

    private void TryDeleteSidecar(string sidecar)
    {
        try
        {
            // File.Delete does not throw when the file is already absent, so a repeated call is
            // harmless.
            File.Delete(sidecar);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete speculative sidecar {Sidecar}", sidecar);
        }
    }
}

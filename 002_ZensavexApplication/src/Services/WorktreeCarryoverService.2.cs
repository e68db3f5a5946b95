using Zensavex.Application.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Carries untracked local-environment files from the main checkout into a newly created
/// worktree. Patterns come from a repository-root <c>.worktreeinclude</c> file (gitignore
/// syntax); a missing file falls back to the <c>.env*</c> convention.
/// </summary>
public sealed class WorktreeCarryoverService : IWorktreeCarryoverService
{
    /// <summary>The per-repository carryover manifest, gitignore syntax (negation allowed).</summary>
    internal const string IncludeFileName = ".worktreeinclude";

    private readonly IMainCheckoutResolver _mainCheckout;
    private readonly IGitWorktrees _gitEngine;
    private readonly ILogger<WorktreeCarryoverService> _logger;

    public WorktreeCarryoverService(
        IMainCheckoutResolver mainCheckout,
        IGitWorktrees gitEngine,
        ILogger<WorktreeCarryoverService> logger)
    {
        _mainCheckout = mainCheckout;
        _gitEngine = gitEngine;
        _logger = logger;
    }

    public async Task CarryFilesAsync(
        Guid repositoryId,
        string targetWorktreePath,
        CancellationToken cancellationToken = default)
    {
        // Best-effort throughout: a failure here must never undo worktree creation or force-update.
        string sourceCheckout;
        try
        {
            sourceCheckout = await ResolveSourceCheckoutAsync(repositoryId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Carryover into worktree at {Path} failed", targetWorktreePath);
            return;
        }

        // A null checkout from the resolver means there is nothing to carry from.
        if (sourceCheckout is not null)
            await CarryFilesAsync(repositoryId, sourceCheckout, targetWorktreePath, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> CarryFilesAsync(
        Guid repositoryId,
        string sourceCheckoutPath,
        string targetWorktreePath,
        CancellationToken cancellationToken = default)
    {
        // sourceCheckoutPath is explicit: a reconcile-time discovered checkout has no registered
        // Repository to resolve, so ResolveSourceCheckoutAsync (the creation path) can never apply.
        // Best-effort throughout, like the overload above — a failure never propagates.
        var carried = new List<string>();
        try
        {
            var source = sourceCheckoutPath;
            // A missing source, or one that is the target itself, carries nothing; the comparison
            // is ordinal, so paths differing only in case are treated as different.
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source)
                || string.Equals(Path.GetFullPath(source), Path.GetFullPath(targetWorktreePath), StringComparison.Ordinal))
            {
                return carried;
            }

            var patterns = await ReadPatternsAsync(source, cancellationToken);

            // Enumerate the patterns against the SOURCE, then ask the TARGET (whose .gitignore
            // decides its own untracked ignores) to vouch for each candidate in one batch.
            var candidates = await _gitEngine.ListCarryoverFilesAsync(source, patterns, cancellationToken);
            // Only files the target also ignores are copied, so carried files never show up as
            // untracked changes in the new worktree.
            var eligible = await _gitEngine.FilterIgnoredFilesAsync(
                targetWorktreePath, candidates, cancellationToken);
            if (eligible.Count < candidates.Count)
            {
                _logger.LogWarning(
                    "Skipped {Count} carryover file(s) not ignored in the new worktree at {Path} (gitignore rules differ from the source checkout)",
                    candidates.Count - eligible.Count, targetWorktreePath);
            }

            foreach (var file in eligible)
            {
                // Cancellation is checked between files, so a cancel stops the loop after the
                // current copy.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var destination = Path.Combine(targetWorktreePath, file);
                    // Relative candidate paths may sit in subfolders that do not yet exist in the
                    // target.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(Path.Combine(source, file), destination, overwrite: false);
                    carried.Add(file);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // overwrite:false means an already-present target file (e.g. one the new branch
                    // also tracks) is left alone rather than clobbered.
                    _logger.LogWarning(ex, "Carryover copy of {File} into {Path} failed", file, targetWorktreePath);
                }
            }

            _logger.LogInformation(
                "Carried {Count} ignored file(s) into worktree at {Path}", carried.Count, targetWorktreePath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Carryover into worktree at {Path} failed", targetWorktreePath);
        }

        return carried;
    }

    /// <summary>
    /// The "main checkout" whose untracked files carryover copies from, resolved for the
    /// repository the new worktree belongs to. A null result means nothing is carried.
    /// </summary>
    private Task<string> ResolveSourceCheckoutAsync(Guid repositoryId, CancellationToken cancellationToken)
        => _mainCheckout.ResolveMainCheckoutPathAsync(repositoryId, cancellationToken);

    /// <summary>
    /// The repository's carryover manifest, in gitignore syntax (negation allowed). Missing
    /// file → the <c>.env*</c> convention fallback — a repository with no manifest only ever
    /// sees <c>.env*</c> files in a new worktree. A present but *unreadable* file comes back
    /// empty (carry nothing) rather than falling back to a different set of files than the
    /// repository asked for.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadPatternsAsync(
        string sourceCheckout, CancellationToken cancellationToken)
    {
        var manifest = Path.Combine(sourceCheckout, IncludeFileName);
        // Only a missing manifest falls back to the .env* default; an empty but present one
        // carries nothing.
        if (!File.Exists(manifest)) return DefaultPatterns;

        try
        {
            // Each line is handed to git as a pattern, comments and blank lines included.
            return await File.ReadAllLinesAsync(manifest, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read {File} in {Path}; carrying no files",
                IncludeFileName, sourceCheckout);
            return Array.Empty<string>();
        }
    }

    /// <summary>Fallback for repositories with no <c>.worktreeinclude</c>: just the dotenv convention.</summary>
    internal static readonly string[] DefaultPatterns = { ".env*" };
}

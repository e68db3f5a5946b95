using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Copies git-ignored setup files (<c>.env*</c> profiles, app tokens) from a repository's main
/// checkout into a freshly materialized worktree. Worktrees contain only tracked files, so every
/// caller that makes a new working checkout runs this best-effort after the worktree exists.
/// Carries only what the source git-ignores AND what the <c>.worktreeinclude</c> manifest's
/// patterns match, and only where the new worktree ignores it too.
/// </summary>
public sealed class WorktreeCarryoverService : IWorktreeCarryoverService
{
    /// <summary>The manifest — ordinary gitignore-syntax patterns.</summary>
    internal const string IncludeFileName = ".worktreeinclude";

    // The manifest's defaults cover `.env*` so a repository with none still carries the usual setup secrets.
    internal static readonly string[] DefaultPatterns = [".env*"];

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
        string? sourceCheckoutPath;
        try
        {
            sourceCheckoutPath = await ResolveSourceCheckoutAsync(repositoryId, cancellationToken);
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

        if (sourceCheckoutPath is not null)
            await CarryFilesAsync(repositoryId, sourceCheckoutPath, targetWorktreePath, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> CarryFilesAsync(
        Guid repositoryId,
        string? sourceCheckoutPath,
        string targetWorktreePath,
        CancellationToken cancellationToken = default)
    {
        var carried = new List<string>();
        try
        {
            var source = sourceCheckoutPath;
            if (string.IsNullOrWhiteSpace(source))
                return carried; // nothing materialized to carry from
            if (!Directory.Exists(source))
                return carried;
            // A checkout carried into itself has nothing to gain.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(targetWorktreePath), StringComparison.Ordinal))
                return carried;

            // An unreadable manifest yields no patterns, which is expected to produce no
            // candidates.
            var patterns = await ReadPatternsAsync(source, cancellationToken);
            // Candidates are the files the source ignores and the manifest matches; only those the
            // target ignores too are copied, so nothing lands where git in the target would track it.
            var candidates = await _gitEngine.ListCarryoverFilesAsync(source, patterns, cancellationToken);
            // Copying only files the target also ignores keeps carried secrets from showing up as
            // untracked changes in the new worktree.
            var carryable = await _gitEngine.FilterIgnoredFilesAsync(
                targetWorktreePath, candidates, cancellationToken);
            // The count difference is logged but the skipped names are not.
            if (carryable.Count < candidates.Count)
            {
                _logger.LogWarning(
                    "Skipped {Count} carryover file(s) not ignored in the new worktree at {Path} "
                        + "(gitignore rules differ from the source checkout)",
                    candidates.Count - carryable.Count,
                    targetWorktreePath);
            }
            foreach (var relativePath in carryable)
            {
                // The copy is blocking filesystem work; a cancelled workspace open must not keep
                // writing into a worktree that is about to be discarded.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var destination = Path.Combine(targetWorktreePath, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // overwrite: false leaves any file already in the worktree untouched; that
                    // case throws, is logged and the copy moves on.
                    File.Copy(Path.Combine(source, relativePath), destination, overwrite: false);
                    carried.Add(relativePath);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Carryover copy of {File} into {Path} failed",
                        relativePath, targetWorktreePath);
                }
            }
            _logger.LogInformation("Carried {Count} ignored file(s) into worktree at {Path}",
                carried.Count, targetWorktreePath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Carryover into worktree at {Path} failed", targetWorktreePath);
        }
        // On a failure partway through, the list still holds the files copied before it.
        return carried;
    }

    private Task<string?> ResolveSourceCheckoutAsync(Guid repositoryId, CancellationToken cancellationToken)
        => _mainCheckout.ResolveMainCheckoutPathAsync(repositoryId, cancellationToken);

    /// <summary>
    /// Reads the manifest, defaulting to <c>.env*</c> when it is absent. A manifest that exists
    /// but can't be read yields no patterns, so nothing is carried.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadPatternsAsync(
        string sourceCheckout,
        CancellationToken cancellationToken)
    {
        var includeFile = Path.Combine(sourceCheckout, IncludeFileName);
        // A missing manifest falls back to the .env* defaults, while an existing but empty
        // manifest carries nothing.
        if (!File.Exists(includeFile))
            return DefaultPatterns;

        try
        {
            // Lines are returned as written, including blanks and comment lines, and left for the
            // git engine to interpret as gitignore patterns.
            return await File.ReadAllLinesAsync(includeFile, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not read {File} in {Path}; carrying no files",
                IncludeFileName, sourceCheckout);
            // An empty pattern list rather than the defaults, so a broken manifest never widens
            // what gets copied.
            return [];
        }
    }
}

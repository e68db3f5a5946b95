/*
 * Holds shared helpers for registering repositories: robust directory deletion, repository
 * identity (fingerprint, provider hint, display name), per-repository storage folders, and
 * reconciling tracked worktree rows with what git reports. SyncWorktreesAsync stages inserts and
 * deletes on the passed DbContext without saving them, so the caller must call SaveChanges. It
 * also adds to the caller's takenByOtherRepos set, which lets one set be shared across a pass over
 * several repositories. Folding agent activity runs as an immediate SQL update, separate from
 * those staged changes.
 */
using System.Collections.Concurrent;

using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

internal static class RepositoryHelpers
{
    /// <summary>
    /// Case-insensitive on Windows and macOS, whose default file systems ignore case, so paths like
    /// C:\Repo and c:\repo count as the same worktree there; ordinal elsewhere.
    /// </summary>
    internal static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// Returns true if the directory is already gone or was deleted. Returns false after three
    /// failed attempts, with the last IOException or UnauthorizedAccessException in lastError. Any
    /// other exception type propagates.
    /// </summary>
    internal static bool TryDeleteDirectoryRobustly(string path, out Exception? lastError)
    {
        lastError = null;
        if (!Directory.Exists(path))
        {
            return true;
        }

        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Clears read-only flags first, because a recursive delete can fail on read-only
                // files. Per-file errors are swallowed so one unreadable file does not abort the
                // attempt.
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        FileAttributes attr = File.GetAttributes(file);
                        if ((attr & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(file, attr & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                Directory.Delete(path, recursive: true);
                lastError = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                // Sleeps only between attempts, not after the last one, so the worst case waits
                // 300 ms in total.
                if (attempt < 2)
                {
                    Thread.Sleep(150);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Anchors on the first remote's fetch URL, so separate clones of the same remote share a
    /// fingerprint. A repository with no remotes falls back to its path. The result is 64 uppercase
    /// hex characters.
    /// </summary>
    internal static string ComputeFingerprint(RepositoryProbe probe)
    {
        string anchor = probe.Remotes.Count > 0
            ? probe.Remotes[0].FetchUrl
            : probe.CanonicalPath;
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(anchor));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The first remote that matches wins. Within a single URL the checks run GitHub, then GitLab,
    /// then Azure DevOps, so a URL containing "gitlab" anywhere maps to GitLab.
    /// </summary>
    internal static ProviderHint InferProviderHint(IReadOnlyList<GitRemote> remotes)
    {
        foreach (GitRemote remote in remotes)
        {
            string url = remote.FetchUrl ?? string.Empty;
            if (url.Contains("github.com", StringComparison.OrdinalIgnoreCase))
            {
                return ProviderHint.GitHub;
            }
            if (url.Contains("gitlab", StringComparison.OrdinalIgnoreCase))
            {
                return ProviderHint.GitLab;
            }
            if (url.Contains("dev.azure.com", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("visualstudio.com", StringComparison.OrdinalIgnoreCase))
            {
                return ProviderHint.AzureDevOps;
            }
        }

        return ProviderHint.Unknown;
    }

    /// <summary>
    /// For example, a bare "/src/app/.git/" trims to "/src/app/.git" with leaf ".git", which yields
    /// "app". A root path like "/" trims to empty, so the method returns the untrimmed input.
    /// </summary>
    internal static string DeriveDisplayName(string canonicalPath, bool isBare)
    {
        string trimmed = canonicalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string leaf = Path.GetFileName(trimmed);
        if (isBare && (string.Equals(leaf, ".bare", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(leaf, ".git", StringComparison.OrdinalIgnoreCase)))
        {
            string? parent = Path.GetFileName(Path.GetDirectoryName(trimmed));
            if (!string.IsNullOrEmpty(parent))
            {
                return parent;
            }
        }

        return string.IsNullOrEmpty(leaf) ? canonicalPath : leaf;
    }

    /// <summary>
    /// A failure is only logged, so registration continues without the folder.
    /// </summary>
    internal static void EnsureRepositoryStorageFolder(IAppPaths appPaths, ILogger logger, Guid repositoryId)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(appPaths.RepositoriesRoot, repositoryId.ToString()));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to create per-repository storage folder for {RepoId}", repositoryId);
        }
    }

    /// <summary>
    /// Seen counts every entry git listed, including bare entries that are skipped below.
    /// </summary>
    internal static async Task<(int Seen, int Added, int Removed)> SyncWorktreesAsync(
        ZensavexDbContext db,
        IGitEngine gitEngine,
        ILogger logger,
        Repository repo,
        HashSet<string> takenByOtherRepos,
        string dataRoot,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        IReadOnlyList<WorktreeInfo> cliInfos = await gitEngine.ListWorktreesAsync(repo.CanonicalPath, ct);

        FolderSessionDataRoot sessions = FolderSessionGuards.ResolveDataRoot(dataRoot);

        // If two rows have paths equal under PathComparer, the later one overwrites the earlier in
        // byPath.
        List<Worktree> existing = await db.Worktrees.Where(w => w.RepositoryId == repo.Id).ToListAsync(ct);
        Dictionary<string, Worktree> byPath = new(PathComparer);
        foreach (Worktree wt in existing)
        {
            byPath[wt.Path] = wt;
        }

        HashSet<string> seen = new(PathComparer);
        int added = 0;
        foreach (WorktreeInfo info in cliInfos)
        {
            // Bare entries are not added to seen, so a stored row for a bare path would be removed
            // below.
            if (info.IsBare)
            {
                continue;
            }

            seen.Add(info.Path);
            if (byPath.TryGetValue(info.Path, out Worktree? wt))
            {
                wt.ApplyGitFacts(WorktreeGitFacts.From(info), DateTime.UtcNow);
            }
            else
            {
                // A new path is skipped if it has a slot sidecar file, lies inside a
                // folder-session workspace, or is already claimed by another repository.
                if (File.Exists(WorkspaceSlots.SidecarPathFor(info.Path)))
                {
                    continue;
                }

                if (FolderSessionGuards.IsSessionWorkspacePath(sessions, info.Path, out _))
                {
                    continue;
                }

                if (takenByOtherRepos.Contains(info.Path))
                {
                    logger.LogWarning(
                        "Worktree {Path} reported by repo {RepoId} but already registered under another repo; skipping.",
                        info.Path,
                        repo.Id);
                    continue;
                }

                db.Worktrees.Add(Worktree.Discovered(
                    repo.Id,
                    info.Path,
                    WorktreeGitFacts.From(info),
                    DateTime.UtcNow));
                // Claiming the path here makes later repositories in the same pass skip it.
                takenByOtherRepos.Add(info.Path);
                added++;
            }
        }

        int removed = 0;
        // Rows git no longer reports are deleted, but their activity is folded into the repository
        // first.
        foreach (Worktree wt in existing)
        {
            if (!seen.Contains(wt.Path))
            {
                await FoldAgentActivityIntoRepositoryAsync(db, repo.Id, wt, ct);
                db.Worktrees.Remove(wt);
                removed++;
            }
        }

        return (cliInfos.Count, added, removed);
    }

    /// <summary>
    /// Only folder-session worktrees are folded. The update sets LastAgentActivityAt only when it
    /// is null or older than the worktree's LastActivityAt, so an older timestamp never overwrites
    /// a newer one. ExecuteUpdateAsync runs at once, so this change persists even if the staged
    /// removal is never saved.
    /// </summary>
    internal static Task FoldAgentActivityIntoRepositoryAsync(
        ZensavexDbContext db,
        Guid repositoryId,
        Worktree wt,
        CancellationToken ct)
    {
        if (wt.Purpose != WorktreePurpose.FolderSession)
        {
            return Task.CompletedTask;
        }

        DateTime candidate = wt.LastActivityAt;
        return db.Repositories
            .Where(r => r.Id == repositoryId &&
                        (r.LastAgentActivityAt == null || r.LastAgentActivityAt < candidate))
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastAgentActivityAt, candidate), ct);
    }
}

using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Git;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Brings repositories under management: adds an existing local one, clones a remote one into the
/// bare + worktree layout (<c>&lt;parent&gt;/&lt;name&gt;/.bare</c> beside one worktree per
/// branch), initialises a new one, and moves a plain clone to the bare + worktree layout.
/// </summary>
public sealed class RepositoryProvisioningService(
    ZensavexDbContext db,
    IGitEngine gitEngine,
    IAppPaths appPaths,
    ILogger<RepositoryProvisioningService> logger) : IRepositoryProvisioningService
{
    private const string BareFolderName = ".bare";

    private readonly ZensavexDbContext _db = db;
    private readonly IGitEngine _git = gitEngine;
    private readonly IAppPaths _appPaths = appPaths;
    private readonly ILogger<RepositoryProvisioningService> _logger = logger;

    public async Task<RepositoryListItem> AddLocalRepositoryAsync(string path, CancellationToken cancellationToken = default)
    {
        string full = Path.GetFullPath(path);
        RepositoryProbe probe = await _git.ProbeRepositoryAsync(full, cancellationToken);
        // A linked worktree is added as the repository it belongs to.
        if (probe.IsLinkedWorktree)
        {
            // Separators are trimmed so GetFileName sees the last segment. A common dir named .git
            // belongs to the folder above it; any other, such as a bare repository, is the
            // repository itself.
            string common = probe.CommonGitDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string owner = string.Equals(Path.GetFileName(common), ".git", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(common)!
                : common;
            probe = await _git.ProbeRepositoryAsync(owner, cancellationToken);
        }

        // Looked up by canonical path only after a linked worktree has been resolved, so adding a
        // worktree of a registered repository returns that repository.
        Repository? existing = await _db.Repositories
            .FirstOrDefaultAsync(r => r.CanonicalPath == probe.CanonicalPath, cancellationToken);
        if (existing is not null)
        {
            return await ToListItemAsync(existing, cancellationToken);
        }

        Repository repo = await RegisterAsync(probe, cancellationToken);
        return await ToListItemAsync(repo, cancellationToken);
    }

    public async Task<CloneRepositoryResult> CloneRepositoryAsync(CloneRepositoryRequest request, CancellationToken cancellationToken = default)
    {
        string name = string.IsNullOrWhiteSpace(request.Name) ? NameFromUrl(request.Url) : request.Name.Trim();
        string root = Path.Combine(Path.GetFullPath(request.ParentDirectory), name);
        string barePath = Path.Combine(root, BareFolderName);
        Directory.CreateDirectory(root);

        await _git.CloneBareAsync(request.Url, barePath, cancellationToken);

        string branch = string.IsNullOrWhiteSpace(request.Branch)
            ? await _git.GetDefaultBranchAsync(barePath, cancellationToken) ?? "main"
            : request.Branch.Trim();
        // Slashes become dashes so feature/x is one folder, feature-x, rather than nested folders.
        string worktreePath = Path.Combine(root, branch.Replace('/', '-'));
        // createBranch is false, so the branch must already exist in the clone.
        await _git.CreateWorktreeAsync(barePath, worktreePath, branch, createBranch: false, baseBranch: null, cancellationToken);

        // The bare path is probed, so the registered repository is the bare one and not the
        // worktree.
        RepositoryProbe probe = await _git.ProbeRepositoryAsync(barePath, cancellationToken);
        Repository repo = await RegisterAsync(probe, cancellationToken);
        return new CloneRepositoryResult(barePath, worktreePath, repo.Id);
    }

    public async Task<InitRepositoryResult> InitRepositoryAsync(InitRepositoryRequest request, CancellationToken cancellationToken = default)
    {
        string path = Path.GetFullPath(request.Path);
        Directory.CreateDirectory(path);
        await _git.InitRepositoryAsync(path, request.DefaultBranch, cancellationToken);
        if (!string.IsNullOrEmpty(request.GitignoreContent))
        {
            await File.WriteAllTextAsync(Path.Combine(path, ".gitignore"), request.GitignoreContent, cancellationToken);
        }

        RepositoryProbe probe = await _git.ProbeRepositoryAsync(path, cancellationToken);
        Repository repo = await RegisterAsync(probe, cancellationToken);
        return new InitRepositoryResult(probe.CanonicalPath, repo.Id);
    }

    public async Task<MigrateToWorktreePrecheck> InspectForMigrationAsync(string canonicalPath, string? knownDefaultBranch, CancellationToken cancellationToken = default)
    {
        bool clean = await _git.IsWorkingTreeCleanAsync(canonicalPath, cancellationToken);
        string defaultBranch = !string.IsNullOrWhiteSpace(knownDefaultBranch)
            ? knownDefaultBranch
            : await _git.GetDefaultBranchAsync(canonicalPath, cancellationToken) ?? "main";
        return new MigrateToWorktreePrecheck(clean, defaultBranch);
    }

    public async Task<MigrateToWorktreeResult> MigrateToWorktreeStructureAsync(MigrateToWorktreeRequest request, CancellationToken cancellationToken = default)
    {
        Repository repo = await _db.Repositories.FirstOrDefaultAsync(r => r.Id == request.RepositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {request.RepositoryId} not found.");
        string original = repo.CanonicalPath;

        // Checked before anything is created. The bare copy is cloned from this folder, so only
        // committed work reaches it.
        if (!await _git.IsWorkingTreeCleanAsync(original, cancellationToken))
        {
            throw new GitWorkingTreeDirtyException();
        }

        await _git.CloneBareAsync(original, request.BarePath, cancellationToken);
        // The bare copy's origin is the original folder; point it back at the real remote.
        if (!string.IsNullOrWhiteSpace(request.OriginUrl))
        {
            // Without an OriginUrl, origin stays pointed at the original folder.
            await _git.SetRemoteUrlAsync(request.BarePath, "origin", request.OriginUrl, cancellationToken);
        }
        await _git.CreateWorktreeAsync(request.BarePath, request.PrimaryWorktreePath, request.DefaultBranch, createBranch: false, baseBranch: null, cancellationToken);

        RepositoryProbe probe = await _git.ProbeRepositoryAsync(request.BarePath, cancellationToken);
        // The row is updated in place, so its Id and anything keyed on it carry over.
        repo.CanonicalPath = probe.CanonicalPath;
        repo.GitDir = probe.GitDir;
        repo.IsBare = true;
        repo.DefaultBranch = request.DefaultBranch;
        repo.RemotesJson = JsonSerializer.Serialize(probe.Remotes);
        repo.LastSeenAt = DateTime.UtcNow;
        // The old checkout's worktree rows go; the sync below registers the new layout's.
        await _db.Worktrees.Where(w => w.RepositoryId == repo.Id).ExecuteDeleteAsync(cancellationToken);
        await SyncWorktreesAsync(repo, cancellationToken);
        // Writes the repository changes and the new worktree rows; the delete above has already
        // run on its own.
        await _db.SaveChangesAsync(cancellationToken);

        bool removed = false;
        if (request.RemoveOriginalDirectory)
        {
            // Deletion comes only after the save, so a failure here leaves the new layout
            // registered; it is logged and the result reports removed as false.
            removed = RepositoryHelpers.TryDeleteDirectoryRobustly(original, out Exception? error);
            if (!removed)
            {
                _logger.LogWarning(error, "Could not remove the original checkout {Path} after migration", original);
            }
        }

        return new MigrateToWorktreeResult(repo.Id, request.BarePath, request.PrimaryWorktreePath, removed);
    }

    private async Task<Repository> RegisterAsync(RepositoryProbe probe, CancellationToken cancellationToken)
    {
        var repo = new Repository
        {
            CanonicalPath = probe.CanonicalPath,
            GitDir = probe.GitDir,
            IsBare = probe.IsBare,
            DefaultBranch = probe.DefaultBranch,
            RemotesJson = JsonSerializer.Serialize(probe.Remotes),
            Fingerprint = RepositoryHelpers.ComputeFingerprint(probe),
            ProviderHint = RepositoryHelpers.InferProviderHint(probe.Remotes),
            Status = RepositoryStatus.Active,
        };
        _db.Repositories.Add(repo);
        await SyncWorktreesAsync(repo, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        // Created after the save, so a failed save leaves no folder behind.
        RepositoryHelpers.EnsureRepositoryStorageFolder(_appPaths, _logger, repo.Id);
        _logger.LogInformation("Added repository {Path} ({RepoId})", repo.CanonicalPath, repo.Id);
        return repo;
    }

    private async Task SyncWorktreesAsync(Repository repo, CancellationToken cancellationToken)
    {
        // Other repositories' worktree paths, compared with RepositoryHelpers.PathComparer, are
        // handed to the sync as taken.
        List<string> otherPaths = await _db.Worktrees
            .Where(w => w.RepositoryId != repo.Id)
            .Select(w => w.Path)
            .ToListAsync(cancellationToken);
        var taken = new HashSet<string>(otherPaths, RepositoryHelpers.PathComparer);
        await RepositoryHelpers.SyncWorktreesAsync(_db, _git, _logger, repo, taken, _appPaths.DataRoot, cancellationToken);
    }

    private async Task<RepositoryListItem> ToListItemAsync(Repository r, CancellationToken cancellationToken)
    {
        int worktrees = await _db.Worktrees.CountAsync(w => w.RepositoryId == r.Id, cancellationToken);
        (string Host, ProviderKind? OwnerType)? webUrl = RepoWebUrl.Derive(r.RemotesJson);
        return new RepositoryListItem(
            r.Id,
            r.CanonicalPath,
            RepositoryHelpers.DeriveDisplayName(r.CanonicalPath, r.IsBare),
            r.DefaultBranch ?? string.Empty,
            r.Status,
            r.ProviderHint,
            worktrees,
            r.LastSeenAt,
            r.IsBare,
            r.Visibility,
            r.LastAgentActivityAt,
            RepoOriginGroups.DeriveLabel(r.ProviderHint, r.RemotesJson),
            r.AddedAt,
            webUrl?.Host,
            webUrl?.OwnerType);
    }

    private static string NameFromUrl(string url)
    {
        string trimmed = url.TrimEnd('/', '\\');
        // ':' is among the separators so the scp form's path yields its leaf; with no separator at
        // all, the index is -1 and the whole text is kept.
        string leaf = trimmed[(trimmed.LastIndexOfAny(['/', '\\', ':']) + 1)..];
        return leaf.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? leaf[..^4] : leaf;
    }
}

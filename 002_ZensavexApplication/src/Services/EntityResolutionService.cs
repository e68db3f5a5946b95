/*
 * Maps the names, ids and URLs typed on the command line to stored repositories, worktrees and
 * pull requests, read from the database without tracking. Each resolver narrows the candidates
 * step by step and either returns exactly one item or throws EntityResolutionException with a
 * message that lists known names or asks for more specific input. Repository names come from the
 * last path segment without ".git", worktrees match by branch and then by folder name, and pull
 * requests match by provider URL or bare numeric id.
 */
using System.Text.RegularExpressions;
using Zensavex.Application.Dto;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves the user-friendly identifiers the CLI accepts into Zensavex's internal Guids.
/// </summary>
public sealed class EntityResolutionService : IEntityResolutionService
{
    /// <summary>
    /// Matches a GitHub pull URL with exactly one owner segment and one repo segment; the number
    /// after /pull/ is captured as id.
    /// </summary>
    private static readonly Regex GitHubPrUrl = new(
        @"github\.com/[^/]+/[^/]+/pull/(?<id>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// GitLab group paths may nest, so .+ spans any number of segments before /-/merge_requests/.
    /// </summary>
    private static readonly Regex GitLabMrUrl = new(
        @"gitlab\.com/[^/]+/.+/-/merge_requests/(?<id>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the Azure DevOps form organization/project/_git/repository/pullrequest/&lt;id&gt;.
    /// </summary>
    private static readonly Regex AzdoPrUrl = new(
        @"dev\.azure\.com/[^/]+/[^/]+/_git/[^/]+/pullrequest/(?<id>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly ZensavexDbContext _db;
    private readonly IAppPaths _appPaths;

    public EntityResolutionService(ZensavexDbContext db, IAppPaths appPaths)
    {
        _db = db;
        _appPaths = appPaths;
    }

    /// <summary>
    /// All repositories are loaded and filtered in memory because the CLI name is computed from
    /// CanonicalPath rather than stored. Without a name, the call succeeds only when exactly one
    /// repository is registered.
    /// </summary>
    public async Task<RepositoryListItem> ResolveRepositoryAsync(string? name, CancellationToken cancellationToken = default)
    {
        var repos = await _db.Repositories.AsNoTracking().ToListAsync(cancellationToken);
        if (repos.Count == 0)
            throw new EntityResolutionException("No repositories registered. Add one in the GUI first.");

        if (!string.IsNullOrWhiteSpace(name))
        {
            // Names are compared without regard to case, and a trailing ".git" is stripped, so
            // "Zensavex.git" and "zensavex" collide and count as ambiguous.
            var exact = repos
                .Where(r => RepoCliName(r.CanonicalPath).Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exact.Count == 1) return ToItem(exact[0]);
            if (exact.Count == 0)
                throw new EntityResolutionException($"No repository matches '{name}'. Known: {string.Join(", ", repos.Select(r => RepoCliName(r.CanonicalPath)))}");
            throw new EntityResolutionException($"Repository name '{name}' is ambiguous. Use --repo with a more specific value.");
        }

        if (repos.Count == 1) return ToItem(repos[0]);

        throw new EntityResolutionException(
            $"Multiple repositories registered. Pass --repo to disambiguate. Known: {string.Join(", ", repos.Select(r => RepoCliName(r.CanonicalPath)))}");
    }

    /// <summary>
    /// Branch names take priority over folder names: a single branch match returns at once, even if
    /// other worktrees have a matching folder name. Folder matches inside folder-session workspaces
    /// are set aside and are reported only when no other folder match exists.
    /// </summary>
    public async Task<WorktreeListItem> ResolveWorktreeByNameAsync(string name, CancellationToken cancellationToken = default)
    {
        var all = await _db.Worktrees.AsNoTracking().ToListAsync(cancellationToken);

        var branchMatches = all
            .Where(w => string.Equals(w.BranchName, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (branchMatches.Count == 1) return ToItem(branchMatches[0]);
        if (branchMatches.Count > 1)
            throw new EntityResolutionException($"Branch name '{name}' matches multiple worktrees across repos.");

        // Fall back to the last segment of the worktree path.
        var segmentMatches = all
            .Where(w => string.Equals(Path.GetFileName(w.Path.TrimEnd('/', '\\')), name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Session workspaces are located from the app data root, and matches inside them are
        // dropped here so they can be reported separately below.
        var sessions = FolderSessionGuards.ResolveDataRoot(_appPaths.DataRoot);
        var plugged = segmentMatches
            .Where(w => !FolderSessionGuards.IsSessionWorkspacePath(sessions, w.Path, out _))
            .ToList();
        if (plugged.Count == 1) return ToItem(plugged[0]);
        if (plugged.Count > 1) throw new EntityResolutionException($"Path segment '{name}' matches multiple worktrees.");
        // Only session-managed matches: point at the right command instead of "no match".
        if (segmentMatches.Count > 0)
            throw new EntityResolutionException(
                $"'{name}' names a worktree inside a folder session. Finish or discard the folder session in Zensavex instead.");

        throw new EntityResolutionException($"No worktree matches '{name}'.");
    }

    /// <summary>
    /// With allowUrl set, a supported URL is resolved by its id; otherwise, or when the text is not
    /// such a URL, the input must be all digits. For example, github.com/org/app/pull/42 gives id
    /// "42" and hint "org/app", and the first stored PR 42 whose repository path contains "org/app"
    /// is returned. GitLab and Azure DevOps URLs carry no hint, so the first PR with that id is
    /// taken.
    /// </summary>
    public async Task<PullRequestListItem> ResolvePullRequestAsync(string urlOrId, bool allowUrl, CancellationToken cancellationToken = default)
    {
        if (allowUrl && TryExtractIdFromUrl(urlOrId, out var externalIdFromUrl, out var ownerRepoHint))
        {
            var matches = await _db.PullRequests.AsNoTracking()
                .Include(p => p.Repository)
                .Where(p => p.ExternalId == externalIdFromUrl)
                .ToListAsync(cancellationToken);

            // Backslashes are turned into slashes so that a Windows path like C:\src\org\app can
            // contain the hint org/app.
            var scoped = matches.FirstOrDefault(pr =>
                ownerRepoHint is null
                || (pr.Repository is not null && pr.Repository.CanonicalPath.Replace('\\', '/').Contains(ownerRepoHint, StringComparison.OrdinalIgnoreCase)));

            if (scoped is not null) return ToItem(scoped);
            throw new EntityResolutionException($"No PR matches URL '{urlOrId}' in registered repositories. Sync the repo first?");
        }

        if (!IsNumeric(urlOrId))
            throw new EntityResolutionException($"Expected a numeric PR id or supported URL; got '{urlOrId}'.");

        // A bare id can belong to several repositories, so ambiguity is an error here, unlike the
        // URL path, which takes the first match.
        var matchesById = await _db.PullRequests.AsNoTracking()
            .Where(p => p.ExternalId == urlOrId)
            .ToListAsync(cancellationToken);

        if (matchesById.Count == 1) return ToItem(matchesById[0]);
        if (matchesById.Count == 0)
            throw new EntityResolutionException($"No PR with id '{urlOrId}'. Sync the repo first?");
        throw new EntityResolutionException($"PR id '{urlOrId}' is ambiguous across {matchesById.Count} repositories. Pass the full URL instead.");
    }

    private static bool IsNumeric(string s) => s.Length > 0 && s.All(char.IsDigit);

    /// <summary>
    /// Patterns are tried in the order GitHub, GitLab, Azure DevOps; when none matches, the outputs
    /// are an empty id and a null hint.
    /// </summary>
    private static bool TryExtractIdFromUrl(string url, out string externalId, out string? ownerRepoHint)
    {
        var m = GitHubPrUrl.Match(url);
        if (m.Success)
        {
            externalId = m.Groups["id"].Value;
            ownerRepoHint = ExtractGitHubOwnerRepo(url);
            return true;
        }

        m = GitLabMrUrl.Match(url);
        if (m.Success)
        {
            externalId = m.Groups["id"].Value;
            ownerRepoHint = null; // GitLab full path includes namespaces; matching by id alone is usually fine.
            return true;
        }

        m = AzdoPrUrl.Match(url);
        if (m.Success)
        {
            externalId = m.Groups["id"].Value;
            ownerRepoHint = null;
            return true;
        }

        externalId = string.Empty;
        ownerRepoHint = null;
        return false;
    }

    private static string? ExtractGitHubOwnerRepo(string url)
    {
        var m = Regex.Match(url, @"github\.com/(?<owner>[^/]+)/(?<repo>[^/]+)/pull/", RegexOptions.IgnoreCase);
        return m.Success ? $"{m.Groups["owner"].Value}/{m.Groups["repo"].Value}" : null;
    }

    /// <summary>
    /// For example, "/src/Zensavex.git/" is trimmed to "/src/Zensavex.git", and its last segment
    /// "Zensavex.git" loses the suffix to give "Zensavex".
    /// </summary>
    private static string RepoCliName(string canonicalPath)
    {
        var trimmed = canonicalPath.TrimEnd('/', '\\');
        var last = Path.GetFileName(trimmed);
        return last.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? last[..^4] : last;
    }

    /// <summary>
    /// WorktreeCount is always 0 here, since worktrees are not loaded.
    /// </summary>
    private static RepositoryListItem ToItem(Repository r) => new(
        Id: r.Id,
        CanonicalPath: r.CanonicalPath,
        DisplayName: RepoCliName(r.CanonicalPath),
        DefaultBranch: r.DefaultBranch,
        Status: r.Status,
        ProviderHint: r.ProviderHint,
        WorktreeCount: 0,
        LastSeenAt: r.LastSeenAt,
        IsBare: r.IsBare);

    /// <summary>
    /// RecentActivityAt repeats LastActivityAt.
    /// </summary>
    private static WorktreeListItem ToItem(Worktree w) => new(
        Id: w.Id,
        RepositoryId: w.RepositoryId,
        Path: w.Path,
        BranchName: w.BranchName,
        HeadSha: w.HeadSha,
        IsPrimary: w.IsPrimary,
        IsLocked: w.IsLocked,
        LockReason: w.LockReason,
        IsPrunable: w.IsPrunable,
        PrunableReason: w.PrunableReason,
        LastActivityAt: w.LastActivityAt,
        RecentActivityAt: w.LastActivityAt,
        SourceIssueNumber: w.SourceIssueNumber,
        SourceIssueTitle: w.SourceIssueTitle);

    /// <summary>
    /// A null URL, branch or author id becomes an empty string in the list item.
    /// </summary>
    private static PullRequestListItem ToItem(PullRequest p) => new(
        Id: p.Id,
        ExternalId: p.ExternalId,
        ExternalUrl: p.ExternalUrl ?? string.Empty,
        Title: p.Title,
        SourceBranch: p.SourceBranch ?? string.Empty,
        TargetBranch: p.TargetBranch ?? string.Empty,
        SourceSha: p.SourceSha,
        State: p.State,
        AuthorIsMe: p.AuthorIsMe,
        ReviewerIsMe: p.ReviewerIsMe,
        AuthorExternalId: p.AuthorExternalId ?? string.Empty,
        LastSyncedAt: p.LastSyncedAt);
}

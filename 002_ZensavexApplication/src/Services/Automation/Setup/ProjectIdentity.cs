using Zensavex.Application.Dto;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What a conversation is grouped under on the History screen: a Zensavex repository, another checkout of a
/// repository that Zensavex doesn't track, a remote, a workspace, the home directory or a throwaway directory.
/// </summary>
/// <remarks>
/// <para>
/// All of that collapses into one shape -- a <see cref="Key"/>, a <see cref="Name"/>, a
/// <see cref="Group"/>, a <see cref="Scope"/> and an <see cref="IsProject"/> -- and there is exactly one
/// place that produces it: <see cref="HistoryProjects.Resolve(string,string)"/>. Callers fold groups
/// through that single function, so they group a conversation identically by construction.
/// </para>
/// <para>
/// <b>Precedence:</b> Zensavex's repositories outrank a remote URL outrank an inferred folder. A cwd under
/// Zensavex's own repositories folder is trusted before anyone has linked it, because the two invariants hold:
/// <para>
/// I1. Every conversation under <c>&lt;repositories-root&gt;/&lt;guid&gt;</c> groups identically in every
/// run -- Zensavex minted the guid, so substituting the name Zensavex holds for it is always right.
/// </para>
/// <para>
/// I2. No conversation's group or name changes between two runs whose <em>repository list</em> is
/// identical.
/// </para>
/// </para>
/// <para>
/// Nothing here opens a database; the only outside call is the optional probe. An unparseable guid under
/// the root (an empty directory, a typo) falls through to the remaining rules rather than minting a claim
/// about a project Zensavex may not own.
/// </para>
/// </remarks>
public sealed record ProjectIdentity(string Key, string Name, string? Group, HistoryProjectScope Scope)
{
    /// <summary>True when this is a real project -- a repository, a checkout or a remote -- as opposed to a catch-all.</summary>
    public bool IsProject => Scope is HistoryProjectScope.Repository
        or HistoryProjectScope.Folder
        or HistoryProjectScope.Remote;
}

/// <summary>What <c>git rev-parse</c> reported for a directory: its top level and its <c>origin</c> URL.</summary>
public sealed record GitRootInfo(string Root, string? OriginUrl);

/// <summary>
/// The one owner of project identity on the History screen. Construct it once per refresh: it indexes the
/// repository list on construction.
/// </summary>
/// <remarks>
/// <para>
/// Precedence for a cwd, strongest first:
/// <list type="number">
///   <item>a resolvable <c>RepositoryId</c>, including our own mint under <c>&lt;repositories-root&gt;</c>;</item>
///   <item>a <c>cwd</c> under the standalone root, which is scratch unless a listed checkout lies inside it;</item>
///   <item>a <c>cwd</c> inside a listed repository's checkout, the most specific one first;</item>
///   <item>a <c>clientRepositoryUrl</c>, keyed by <see cref="RepoIdentity.Canonicalize"/>;</item>
///   <item>a <c>cwd</c> that <c>git rev-parse</c> resolves to a checkout, named by its origin URL when it has one;</item>
///   <item>a <c>cwd</c> under a Conductor workspace, named for the workspace;</item>
///   <item>home, scratch, and finally a folder named for the cwd's last component.</item>
/// </list>
/// </para>
/// </remarks>
public sealed class HistoryProjects
{
    /// <summary>The catch-all for conversations that carry no usable cwd and no remote URL.</summary>
    public const string HomeName = "(home)";

    /// <summary>The catch-all for conversations run in a throwaway directory.</summary>
    public const string ScratchName = "(scratch)";

    private const int CacheCapacity = 1024;

    private readonly string _repositoriesRoot;
    private readonly IReadOnlyList<RepositoryListItem> _repositories;
    private readonly Dictionary<Guid, RepositoryListItem> _byId;

    // Longest path first, so the most specific repository wins when one checkout nests in another.
    private readonly List<(string Path, RepositoryListItem Repository)> _byPath;
    private readonly Dictionary<string, RepositoryListItem> _byIdentity = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _home;
    private readonly IReadOnlyList<string> _scratchRoots;
    private readonly string? _standaloneRoot;
    private readonly Func<string, GitRootInfo?>? _probe;

    // One record per raw (cwd, repositoryUrl) pair, so a whole history resolves each distinct path once
    // instead of once per session.
    private readonly Dictionary<string, ProjectIdentity?> _cache = new(StringComparer.Ordinal);

    /// <summary>Builds the resolver for one refresh.</summary>
    /// <param name="repositoriesRoot">
    /// Zensavex's <c>&lt;zensavex-data&gt;/repositories</c>, the parent of every minted checkout.
    /// </param>
    /// <param name="repositories">The repository list, in display (last-opened, most-recent-first) order.</param>
    /// <param name="homeDirectory">
    /// The current user's home directory, or <c>null</c>/empty when unknown.
    /// </param>
    /// <param name="probe">
    /// Asks a directory for its <c>git rev-parse</c>, or <c>null</c> to stay metadata-only (no subprocess).
    /// Resolution works without it.
    /// </param>
    /// <param name="scratchRoots">
    /// Roots that count as throwaway directories. Defaults to <see cref="DefaultScratchRoots"/>; tests pass
    /// an explicit list for determinism.
    /// </param>
    /// <param name="standaloneRoot">
    /// App-owned durable metadata that Zensavex classifies as the non-project <c>(scratch)</c> bucket.
    /// </param>
    public HistoryProjects(
        string repositoriesRoot,
        IReadOnlyList<RepositoryListItem> repositories,
        string? homeDirectory,
        Func<string, GitRootInfo?>? probe = null,
        IReadOnlyList<string>? scratchRoots = null,
        string? standaloneRoot = null)
    {
        // An empty root disables the minted-checkout rule, because UnderZensavexRepositories returns
        // null when the length is 0.
        _repositoriesRoot = Trim(repositoriesRoot ?? "");
        _repositories = repositories ?? Array.Empty<RepositoryListItem>();
        // On a duplicate id, the entry earliest in display order is kept.
        _byId = _repositories.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        // Ties on length are ordered by ordinal path, so the scan order does not depend on display
        // order.
        _byPath = _repositories
            .Where(r => !string.IsNullOrWhiteSpace(r.CanonicalPath))
            .Select(r => (Path: Trim(r.CanonicalPath!), Repository: r))
            .OrderByDescending(x => x.Path.Length)
            .ThenBy(x => x.Path, StringComparer.Ordinal)
            .ToList();

        // The lowest id wins on a duplicate identity, so the choice doesn't follow display order.
        foreach (var repository in _repositories.OrderBy(r => r.Id))
        {
            var identity = RepoIdentity.Canonicalize(repository.WebUrl);
            // TryAdd keeps the first entry, which is the lowest id given this loop's order.
            if (identity is not null) _byIdentity.TryAdd(identity, repository);
        }

        // Whitespace-only counts as unknown, which disables both the home rule and the workspace
        // rule.
        _home = string.IsNullOrWhiteSpace(homeDirectory) ? null : Trim(homeDirectory);
        _probe = probe;
        _scratchRoots = (scratchRoots ?? DefaultScratchRoots())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(Trim)
            .ToList();
        // Without a standalone root, nothing is scratch by that rule alone. Scratch roots and an
        // empty folder name still lead there.
        _standaloneRoot = string.IsNullOrWhiteSpace(standaloneRoot) ? null : Trim(standaloneRoot);
    }

    /// <summary>
    /// Throwaway-directory roots: the fixed temp roots under each spelling, <paramref name="standaloneRoot"/>
    /// when given, and the temp directory of this process. <c>NSTemporaryDirectory()</c> on macOS lives under
    /// <c>/var/folders</c> -- not <c>/tmp</c>.
    /// </summary>
    public static IReadOnlyList<string> DefaultScratchRoots(string? standaloneRoot = null)
    {
        var roots = new List<string> { "/tmp", "/private/tmp", "/var/folders", "/private/var/folders", "/var/tmp" };

        // The value is added untrimmed. The constructor trims every root, so the result is
        // normalized when it is passed in.
        if (!string.IsNullOrWhiteSpace(standaloneRoot)) roots.Add(standaloneRoot);

        try
        {
            // Includes the per-process temp directory, which on macOS lies under /var/folders and
            // is already covered by the fixed roots.
            roots.Add(System.IO.Path.GetTempPath());
        }
        catch (System.Security.SecurityException)
        {
            // No filesystem access is declared; the fixed roots above are sufficient.
        }

        return roots;
    }

    /// <summary>The identity of one conversation, from the cwd its session recorded and the URL it declared.</summary>
    public ProjectIdentity Resolve(string? path, string? repositoryUrl)
    {
        // Both parts go into one key joined by a newline, so a null part and an empty one share an
        // entry. For example, ("/a", null) and ("/a", "") both become "/a\n". Distinct raw paths
        // that trim to the same cwd still get separate entries.
        var key = path + "\n" + repositoryUrl;
        if (_cache.TryGetValue(key, out var cached)) return cached!;

        var resolved = ResolveCore(string.IsNullOrWhiteSpace(path) ? null : path.Trim(), repositoryUrl);
        // Dropping every entry when the cap is reached bounds memory at CacheCapacity entries.
        // Later lookups recompute the same value, because resolution depends only on state fixed
        // at construction and on the probe.
        if (_cache.Count >= CacheCapacity) _cache.Clear();
        _cache[key] = resolved;
        return resolved!;
    }

    /// <summary>
    /// Every resolution rule without the memo. A null path means the session carried no usable cwd; a path
    /// that is not rooted counts as none, so every caller buckets the same way.
    /// </summary>
    private ProjectIdentity? ResolveCore(string? path, string? repositoryUrl)
    {
        // Remote agents carry sandbox paths, not this machine's paths. Treating those strings as local cwds
        // can later be canonicalized into a path inside the observing user's repository root and therefore
        // be mistaken for a mint we created ourselves.
        if (path is not null && !System.IO.Path.IsPathRooted(path)) path = null;

        if (path is null)
        {
            // With no usable cwd, only the URL can place the conversation. The result is the home
            // catch-all when there is no URL or the URL does not canonicalize.
            return (repositoryUrl is not null ? ByRemote(repositoryUrl) : null)
                ?? new ProjectIdentity("home", HomeName, null, HistoryProjectScope.Home);
        }

        // A cwd can name a subdirectory of a checkout, which would mint a second project for one repository.
        path = CollapseNestedWorktree(Trim(path));

        // I1: Zensavex's own minted estate always wins, whether or not the repository is still in the list.
        if (UnderZensavexRepositories(path) is { } minted) return minted;

        // This is checked before the path loop below. Otherwise a listed repository enclosing the
        // standalone root would claim every scratch session under it.
        if (InStandaloneSession(path))
        {
            return new ProjectIdentity("scratch", ScratchName, null, HistoryProjectScope.Scratch);
        }

        // Nested checkouts were ordered longest-first at construction.
        foreach (var (repositoryPath, repository) in _byPath)
        {
            if (IsWithin(path, repositoryPath)) return OfRepository(repository);
        }

        // A declared URL that resolves is used before the probe, so no subprocess runs for it.
        if (repositoryUrl is not null && ByRemote(repositoryUrl) is { } remote) return remote;
        if (Probe(path) is { } probed) return probed;
        if (Conductor(path) is { } conductor) return conductor;
        if (_home is not null && SamePath(path, _home))
        {
            return new ProjectIdentity("home", HomeName, null, HistoryProjectScope.Home);
        }

        if (_scratchRoots.Any(root => IsWithin(path, root)))
        {
            return new ProjectIdentity("scratch", ScratchName, null, HistoryProjectScope.Scratch);
        }

        var folder = System.IO.Path.GetFileName(path);
        // GetFileName yields empty for a filesystem root such as "/", which goes to scratch
        // instead of a nameless folder.
        return string.IsNullOrEmpty(folder)
            ? new ProjectIdentity("scratch", ScratchName, null, HistoryProjectScope.Scratch)
            : new ProjectIdentity("folder:" + path, folder, null, HistoryProjectScope.Folder);
    }

    /// <summary>Resolves a cwd under Zensavex's repositories root to the checkout it names, minted or not.</summary>
    private ProjectIdentity? UnderZensavexRepositories(string path)
    {
        // The root itself holds no guid segment, so it falls through to the later rules.
        if (_repositoriesRoot.Length == 0 || !IsWithin(path, _repositoriesRoot) || SamePath(path, _repositoriesRoot))
        {
            return null;
        }

        // Takes the first path segment below the root. For example, with root "/d/repositories"
        // and cwd "/d/repositories/<guid>/src", the segment is "<guid>". Anything deeper than that
        // segment is ignored.
        var first = path[_repositoriesRoot.Length..].TrimStart('/', '\\').Split('/', '\\')[0];
        if (!Guid.TryParse(first, out var id)) return null;

        if (_byId.TryGetValue(id, out var repository)) return OfRepository(repository);

        // Unregistered: it may have been deleted since the session was recorded. The directory on disk is
        // still the authoritative answer to what project it was -- a minted one folds under its own remote,
        // which is what it was cloned from, instead of forking a second "zensavex:" entry.
        if (Probe(path) is { Scope: not HistoryProjectScope.Folder } onDisk) return onDisk;

        // The key carries the full 32-hex-digit id, so two unlisted mints never collide. The
        // display name shows only the first 8 digits.
        var stem = id.ToString("N")[..8];
        return new ProjectIdentity("zensavex:" + id.ToString("N"), "zensavex:" + stem, null, HistoryProjectScope.Repository);
    }

    private bool InStandaloneSession(string path)
    {
        if (_standaloneRoot is null || !IsWithin(path, _standaloneRoot)) return false;

        foreach (var (repositoryPath, _) in _byPath)
        {
            // Only a listed checkout strictly deeper than the standalone root rescues a cwd from
            // scratch. A repository whose path equals the root or contains it does not count.
            if (repositoryPath.Length > _standaloneRoot.Length && IsWithin(path, repositoryPath)) return false;
        }

        return true;
    }

    private ProjectIdentity? ByRemote(string repositoryUrl)
    {
        var canonical = RepoIdentity.Canonicalize(repositoryUrl);
        if (canonical is null) return null;

        if (_byIdentity.TryGetValue(canonical, out var repository)) return OfRepository(repository);

        // Not a Zensavex repository: group by the URL itself. The group is the first path segment after the
        // host, so the same owner's repositories share a group while the name stays the repository.
        var afterHost = canonical.IndexOf('/');
        var spec = afterHost < 0 ? canonical : canonical[(afterHost + 1)..];
        var slash = spec.IndexOf('/');
        var group = slash < 0 ? null : spec[..slash];
        return new ProjectIdentity("remote:" + canonical, spec, group, HistoryProjectScope.Remote);
    }

    /// <summary>
    /// Asks the estate for <paramref name="path"/>'s origin. A directory mid-delete throws out of the
    /// probe; the conversation then falls through to folder-naming instead of failing the whole refresh.
    /// </summary>
    private ProjectIdentity? Probe(string path)
    {
        if (_probe is null) return null;

        GitRootInfo? info;
        try
        {
            info = _probe(path);
        }
        catch (System.IO.IOException)
        {
            // A directory that vanished or cannot be read becomes a non-answer. The remaining
            // rules then decide instead of the refresh failing.
            info = null;
        }
        catch (UnauthorizedAccessException)
        {
            info = null;
        }

        if (info is null || string.IsNullOrWhiteSpace(info.Root)) return null;

        // An origin that maps to a listed repository or a canonical remote outranks the checkout's
        // directory name.
        if (info.OriginUrl is { } url && ByRemote(url) is { } remote) return remote;

        var root = Trim(info.Root);
        foreach (var (repositoryPath, repository) in _byPath)
        {
            if (SamePath(root, repositoryPath)) return OfRepository(repository);
        }

        var name = System.IO.Path.GetFileName(root);
        // A root with no last component gives no identity, so the caller continues to the next
        // rule.
        return string.IsNullOrEmpty(name)
            ? null
            : new ProjectIdentity("folder:" + root, name, null, HistoryProjectScope.Folder);
    }

    private ProjectIdentity? Conductor(string path)
    {
        if (_home is null) return null;

        var root = System.IO.Path.Combine(_home, "conductor", "workspaces");
        // The workspaces folder itself names no workspace.
        if (!IsWithin(path, root) || SamePath(path, root)) return null;

        // Only the first segment below the workspaces folder names the workspace, so every
        // subdirectory of a workspace groups under it.
        var workspace = path[root.Length..].TrimStart('/', '\\').Split('/', '\\')[0];
        return workspace.Length == 0
            ? null
            : new ProjectIdentity("conductor:" + workspace, workspace, null, HistoryProjectScope.Folder);
    }

    /// <summary>
    /// Collapses a cwd inside a Git-marked worktree up to its root. Delegates to the shared rule the
    /// attributing scan uses, so both resolvers name a worktree-nested cwd the same way.
    /// </summary>
    private static string CollapseNestedWorktree(string path)
    {
        return Onboarding.HistoryPathRules.CollapseNestedWorktree(path);
    }

    private static ProjectIdentity OfRepository(RepositoryListItem repository)
    {
        return new ProjectIdentity("repo:" + repository.Id.ToString("N"), repository.DisplayName, repository.OriginGroup, HistoryProjectScope.Repository);
    }

    private static bool IsWithin(string path, string root)
    {
        return Onboarding.HistoryPathRules.IsWithin(path, root);
    }

    private static bool SamePath(string a, string b)
    {
        return Onboarding.HistoryPathRules.SamePath(a, b);
    }

    private static string Trim(string path)
    {
        return Onboarding.HistoryPathRules.Trim(path);
    }
}

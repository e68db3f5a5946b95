using System.Security;
using Zensavex.Application.Dto;
using Zensavex.Application.Storage;
using Zensavex.Domain.Session;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Names the project an entry of session history belongs to.
/// A checkout Zensavex created, or one at a known repository's folder, is that repository.
/// Then the repository its remote URL names, then what git finds on disk.
/// Home and temporary directories are pooled. Any other workspace is named for its folder.
/// An entry with neither a workspace nor a remote has no project.
/// </summary>
public sealed class HistoryProjects
{
	/// <summary>The project name for entries from a session in the user's home directory.</summary>
	public const string HomeName = "(home)";

	/// <summary>The project name for entries from a session in a temporary directory.</summary>
	public const string ScratchName = "(scratch)";

	/// <summary>
	/// Where checkouts Zensavex creates on its own live under the data directory.
	/// Each is named by the id of its repository.
	/// </summary>
	private readonly string _repositoriesRoot;

	/// <summary>Every repository known to Zensavex.</summary>
	private readonly IReadOnlyList<RepositoryListItem> _repositories;

	/// <summary>Names by id. A checkout Zensavex made names itself this way.</summary>
	private readonly Dictionary<Guid, RepositoryListItem> _byId;

	/// <summary>Names by folder. Longest first, so a nested repository wins over its parent.</summary>
	private readonly List<(string Path, RepositoryListItem Repository)> _byPath;

	/// <summary>Names by canonical remote URL.</summary>
	private readonly Dictionary<string, RepositoryListItem> _byIdentity = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Resolved once per (workspace, remote).</summary>
	private readonly Dictionary<string, ProjectIdentity?> _cache = new(StringComparer.Ordinal);

	private readonly string? _home;
	private readonly IReadOnlyList<string> _scratchRoots;
	private readonly Func<string, GitRootInfo?>? _probe;

	/// <summary>Indexes the known repositories by id, folder and remote URL.</summary>
	public HistoryProjects
	(
		string repositoriesRoot,
		IReadOnlyList<RepositoryListItem> repositories,
		string homeDirectory,
		Func<string, GitRootInfo?>? probe = null,
		IReadOnlyList<string>? scratchRoots = null
	)
	{
		_repositoriesRoot = Trim(repositoriesRoot ?? "");
		_repositories = repositories ?? Array.Empty<RepositoryListItem>();
		// Duplicate ids keep the first entry, so building the index never throws on a repeated id.
		_byId = _repositories.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
		// Sorted by length so the first folder that contains a path is the deepest one; equal
		// lengths are ordered by text so the result does not depend on input order.
		_byPath = _repositories
			.Where(r => !string.IsNullOrWhiteSpace(r.CanonicalPath))
			.Select(r => (Path: Trim(r.CanonicalPath!), Repository: r))
			.OrderByDescending(x => x.Path.Length)
			.ThenBy(x => x.Path, StringComparer.Ordinal)
			.ToList();

		// Only the first repository a duplicated remote carries binds it.
		foreach (var repository in _repositories.OrderBy(r => r.Id))
		{
			// Ordered by id above, so which repository keeps a shared remote is stable from run to
			// run.
			var key = RepoIdentity.Canonicalize(repository.WebUrl);
			if (key != null)
				_byIdentity.TryAdd(key, repository);
		}

		// A blank home turns off both the home bucket and the Conductor lookup.
		_home = string.IsNullOrWhiteSpace(homeDirectory) ? null : Trim(homeDirectory);
		_probe = probe;
		// Blank scratch roots are dropped, since an empty root would match nothing anyway and only
		// costs a comparison.
		_scratchRoots = (scratchRoots ?? DefaultScratchRoots()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(Trim).ToList();
	}

	/// <summary>Directories that only ever hold work in flight. Home is not one.</summary>
	public static IReadOnlyList<string> DefaultScratchRoots()
	{
		var roots = new List<string> { "/tmp", "/private/tmp", "/var/folders", "/private/var/folders", "/var/tmp" };
		// A temp path that cannot be read is left out rather than failing construction.
		try { roots.Add(Path.GetTempPath()); } catch (SecurityException) { }

		return roots;
	}

	/// <summary>
	/// Names the workspace and the repository behind the remote it reached.
	///
	/// The folder is resolved too. It is what identifies an entry that reaches no remote and names an
	/// entry with no git history to read, while the remote names one that neither the store nor disk yet holds.
	/// </summary>
	/// <param name="path">The workspace, or null when the session had none.</param>
	/// <param name="repositoryUrl">The remote the entry reached, when it reached one.</param>
	public ProjectIdentity? Resolve(string? path, string? repositoryUrl)
	{
		// The folder and the remote name each other, so the pair is the key.
		var key = path + "\n" + repositoryUrl;
		// A null answer is cached too, so a workspace that names nothing is not probed again.
		if (_cache.TryGetValue(key, out var cached))
			return cached;

		// The path is trimmed after the key is formed, so "a" and " a" are cached apart but
		// resolve alike.
		var identity = ResolveCore(string.IsNullOrWhiteSpace(path) ? null : path.Trim(), repositoryUrl);
		_cache[key] = identity;
		return identity;
	}

	/// <summary>One probe and one walk over the known repositories per answer computed here, so the result is cached above.</summary>
	private ProjectIdentity? ResolveCore(string? path, string? repositoryUrl)
	{
		// A cwd that is relative to nothing names no workspace.
		// Asking git about it inspects wherever this process happened to start.
		if (path != null && !Path.IsPathRooted(path))
			path = null;

		// With no usable workspace only the remote can name the entry; with neither there is no
		// project.
		if (path == null)
			return repositoryUrl != null ? ByRemote(repositoryUrl) : null;

		// A task agent works inside a worktree nested under the checkout it came from.
		// Grouping by that worktree would split one repository into a project per task.
		path = CollapseNestedWorktree(Trim(path));

		// Checked before the known folders, because a checkout Zensavex made is named by its id even
		// when another repository's folder contains it.
		if (UnderZensavexRepositories(path) is { } own)
			return own;

		// A checkout of a repository Zensavex knows is that repository.
		// Deeper matches win, so nested checkouts are not folded into their parent.
		foreach (var (root, repository) in _byPath)
			if (IsWithin(path, root))
				return OfRepository(repository);

		// The remote recovers what the folder lost, and ahead of anything the folder would add.
		// Without it the workspace would also carry a project by its own folder,
		// and one repository would read as several projects.
		if (repositoryUrl != null && ByRemote(repositoryUrl) is { } named)
			return named;

		// Still on disk if the store has stopped sampling it or its repository has left the store.
		if (Probe(path) is { } probed)
			return probed;

		// Conductor workspaces are named for the repository they were made from.
		if (Conductor(path) is { } conductor)
			return conductor;

		// The user's own directory opens sessions of unrelated work.
		// One bucket pools them all.
		if (_home != null && SamePath(path, _home))
			return new ProjectIdentity("home", HomeName, null, HistoryProjectScope.Home);

		// Work in a temporary directory is pooled the same way.
		if (_scratchRoots.Any(root => IsWithin(path, root)))
			return new ProjectIdentity("scratch", ScratchName, null, HistoryProjectScope.Scratch);

		// Keyed by the full path, named for its folder.
		var folder = Path.GetFileName(path);

		// A bare root such as "/" has no folder name, so it falls into the scratch bucket instead
		// of a nameless project.
		return string.IsNullOrEmpty(folder)
			? new ProjectIdentity("scratch", ScratchName, null, HistoryProjectScope.Scratch)
			: new ProjectIdentity($"folder:{path}", folder, null, HistoryProjectScope.Folder);
	}

	/// <summary>Checkouts Zensavex creates itself are named by the repository they belong to.</summary>
	private ProjectIdentity? UnderZensavexRepositories(string path)
	{
		// The data directory itself is not a checkout; only something below it carries an id.
		if (_repositoriesRoot.Length == 0 || !IsWithin(path, _repositoriesRoot) || SamePath(path, _repositoriesRoot))
			return null;

		// The first component after the root is the id, e.g. "<root>/3f2a…/src" gives "3f2a…".
		var first = path[_repositoriesRoot.Length..]
			.TrimStart('/', '\\')
			.Split(['/', '\\'], 2)[0];

		if (!Guid.TryParse(first, out var id))
			return null;

		if (_byId.TryGetValue(id, out var repository))
			return OfRepository(repository);

		// An id the store no longer knows may still be a checkout whose remote or folder names a known repository.
		// A probe that found only a folder names nothing better than the id.
		if (Probe(path) is { Scope: not HistoryProjectScope.Folder } probed)
			return probed;

		// The id the user saw, for as long as the entries survive to be grouped.
		var uuid = id.ToString("N");
		// The first eight hex digits, matching what the key's full id starts with.
		var name = id.ToString("N")[..8];

		// Scoped as a repository so these entries group like any known one, keyed by the full id
		// so two ids sharing a prefix stay apart.
		return new ProjectIdentity($"zensavex:{uuid}", $"zensavex:{name}", null, HistoryProjectScope.Repository);
	}

	/// <summary>Names a project by its canonical remote URL.</summary>
	private ProjectIdentity? ByRemote(string repositoryUrl)
	{
		var key = RepoIdentity.Canonicalize(repositoryUrl);
		if (key == null)
			return null;

		if (_byIdentity.TryGetValue(key, out var repository))
			return OfRepository(repository);

		// Every clone of one repository shares this.
		var path = key[(key.IndexOf('/') + 1)..];
		var slash = path.IndexOf('/');
		// With no further slash there is no owner segment, so owner stays null.
		var owner = slash < 0 ? null : path[..slash];

		// Keyed by the canonical URL, so clones in different folders fall into one project.
		return new ProjectIdentity($"remote:{key}", path, owner, HistoryProjectScope.Remote);
	}

	private ProjectIdentity? Probe(string path)
	{
		if (_probe == null)
			return null;

		GitRootInfo? info;
		// Disk errors mean no answer, not a failure of the whole grouping.
		try { info = _probe(path); }
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }

		if (info == null || string.IsNullOrWhiteSpace(info.Root))
			return null;

		var origin = info.OriginUrl;
		// The origin is tried before the root folder, so a clone elsewhere on disk still joins its
		// known repository.
		if (origin != null && ByRemote(origin) is { } viaRemote)
			return viaRemote;

		var root = Trim(info.Root);

		// A checkout the store has stopped sampling is still that repository.
		foreach (var (knownPath, repository) in _byPath)
			if (SamePath(root, knownPath))
				return OfRepository(repository);

		var folder = Path.GetFileName(root);

		return string.IsNullOrEmpty(folder) ? null : new ProjectIdentity($"folder:{root}", folder, null, HistoryProjectScope.Folder);
	}

	/// <summary>Conductor ran each workspace in ~/conductor/workspaces/&lt;repository&gt;/&lt;name&gt;.</summary>
	private ProjectIdentity? Conductor(string path)
	{
		if (_home == null)
			return null;

		var root = Path.Combine(_home, "conductor", "workspaces");
		if (!IsWithin(path, root) || SamePath(path, root))
			return null;

		var first = path[root.Length..].TrimStart('/', '\\').Split(['/', '\\'], 2)[0];

		// Keyed apart from plain folders so a Conductor repository name cannot collide with a
		// "folder:" key.
		return first.Length == 0 ? null : new ProjectIdentity($"conductor:{first}", first, null, HistoryProjectScope.Folder);
	}

	/// <summary>
	/// Agents that isolate parallel work run it in a checkout nested under the one it started in.
	/// Every such task would otherwise open a project of its own.
	/// </summary>
	private static string CollapseNestedWorktree(string path)
	{
		// Both separators, since the path may be written either way.
		foreach (var fragment in new[] { "/.claude/worktrees/", "\\.claude\\worktrees\\" })
		{
			var at = path.IndexOf(fragment, PathComparison);
			// Greater than zero, not zero or more, so a fragment at the very start leaves nothing
			// empty to group by.
			if (at > 0)
				return path[..at];
		}

		return path;
	}

	private static ProjectIdentity OfRepository(RepositoryListItem repository) =>
		new($"repo:{repository.Id:N}", repository.DisplayName, repository.OriginGroup, HistoryProjectScope.Repository);

	private static bool IsWithin(string path, string root)
	{
		if (root.Length == 0)
			return false;

		// Equality is checked first because a path equal to the root has no boundary character
		// after it.
		if (SamePath(path, root))
			return true;

		// A prefix only contains the path when it ends at a path component boundary.
		return path.Length > root.Length &&
			   OneSeparator(path).StartsWith(OneSeparator(root), PathComparison) &&
			   (path[root.Length] is '/' or '\\' || root[^1] is '/' or '\\');
	}

	private static bool SamePath(string a, string b) =>
		Paths.Equals(OneSeparator(a), OneSeparator(b));

	/// <summary>Paths may be written with either separator, so "/" and "\" name one folder here.</summary>
	private static string OneSeparator(string path) => path.Replace('\\', '/');

	/// <summary>Trims whitespace and a trailing separator, keeping a bare root as it is.</summary>
	private static string Trim(string path)
	{
		var value = path.Trim();

		// "/" or a single character is kept whole; trimming it would leave an empty path that
		// every prefix test treats as matching nothing.
		return value.Length <= 1 ? value : Path.TrimEndingDirectorySeparator(value);
	}

	private static readonly StringComparer Paths = RepositoryHelpers.PathComparer;
	/// <summary>
	/// Matches the case rules of the platform's usual file systems, so "/Users/A" and "/users/a"
	/// are one folder on macOS and Windows.
	/// </summary>
	private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
		? StringComparison.OrdinalIgnoreCase
		: StringComparison.Ordinal;
}

using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

public class Repository
{
    /// <summary>
    /// A new id per instance; persistence-loaded rows replace it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// For a visible repository: the working directory itself (e.g.
    /// <c>{projectsRoot}/MyRepo</c>). For a managed repo (<c>Visibility ==
    /// Managed</c>), this is instead a synthetic <c>zensavex:{uuid}</c> identity
    /// string, per WIP/manage-repo.md's investigation finding that every place
    /// this column is exposed (<c>RepositoryDto.CanonicalPath</c>, the
    /// <c>repositories</c> web API's <c>pathHint</c> route value) is a pure
    /// display/lookup value with no filesystem-path-specific behavior — the
    /// UUID-suffixed form is both stable across metadata edits (vs. the old
    /// §2b' move-the-folder design) and cheap.
    /// </summary>
    public required string CanonicalPath { get; set; }

    public required string GitDir { get; set; }

    public bool IsBare { get; set; }

    public bool IsWorktreeParent { get; set; }

    public string? DefaultBranch { get; set; }

    /// <summary>
    /// JSON array of remote-origin URLs, for display and fingerprint use. Never
    /// contains embedded credentials — <c>IGitOperations.GetRemoteUrlRedactedAsync</c>
    /// strips whatever it can definitively recognize as a userinfo component
    /// before the URL is persisted here, and a remote that only fails *after*
    /// that point due to embedded auth is already past that redaction step; that
    /// case is scrubbed at its actual recorded-value site instead
    /// (<c>RepositoryScanner.TryScanAsync</c>'s
    /// <c>GitException Origin == GitCommand</c> path).
    /// </summary>
    public string RemotesJson { get; set; } = "[]";

    /// <summary>
    /// Three-tier matching key, computed inside <c>IGitOperations.ReadRepositoryInfoAsync</c>
    /// (so it's available before an entity id exists) — no prefix: tier A/tier B are
    /// SHA-256 hashes (hex), the local fallback is the literal root commit SHA.
    /// Matched by branch-reported-as-present vs "branch exists with identical
    /// content" — see <c>IRepositoryRepository.GetByFingerprintAsync</c>'s remarks
    /// for the full rationale behind this ordering and why no callsite uses
    /// EF Core's SQL-side LIKE's escape-character clause explicitly.
    /// </summary>
    public required string Fingerprint { get; set; }

    public RepositoryStatus Status { get; set; }

    /// <summary>
    /// Best-effort provider hint from parsing remote hostnames at scan time —
    /// display/filtering only, never used for provider-specific behavior (see
    /// WIP/repo-setup.md: github.com to github.com-work rewriting makes hostnames
    /// unreliable as an authoritative provider signal).
    /// </summary>
    public ProviderHint ProviderHint { get; set; }

    /// <summary>
    /// How this repository entered Zensavex's catalog — see
    /// <see cref="RepositoryVisibility"/>'s summary and
    /// WIP/manage-repo.md §1.2 for the default-visible-except-when-clone/located
    /// rule this ships with and the limitation it implies against the
    /// already-scanned group/org workflow this rule would otherwise disrupt.
    /// </summary>
    public RepositoryVisibility Visibility { get; set; }

    /// <summary>
    /// When Zensavex itself last assigned work to this repository (task run start,
    /// worktree work item creation, etc.) — a direct "just stop assigning new
    /// work here", not a guess about real agent process activity (see
    /// WIP/repo-setup.md's repository-visibility rationale for why Zensavex stops
    /// short of inferring that from anywhere else). Only ever raised, never
    /// explicitly cleared: once any assignment happens, a repository is "in
    /// work" for lifecycle-suggestion purposes indefinitely, since nothing in
    /// Zensavex's current model would be a trustworthy release signal.
    /// </summary>
    public DateTime? LastAgentActivityAt { get; set; }

    /// <summary>
    /// Whether <paramref name="candidate"/> should replace a stored
    /// <paramref name="current"/> value per the max-instant ordering in
    /// WIP/repo-setup.md's UI-reads-per-entity contract — an absent
    /// <paramref name="current"/> is always replaced, so this only ever advances
    /// a value forward, never backward or sideways.
    /// </summary>
    public static bool Supersedes(DateTime? current, DateTime candidate)
    {
        // A null current is always replaced; an equal candidate is not, so ties keep the stored
        // value. E.g. current 10:00, candidate 10:00 gives false, 10:01 gives true.
        return current is null || current < candidate;
    }

    /// <summary>
    /// Both timestamps default to construction time in UTC when not set.
    /// </summary>
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;

    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts empty rather than null, so callers can add without a null check.
    /// </summary>
    public List<Worktree> Worktrees { get; set; } = [];

    public List<Branch> Branches { get; set; } = [];
}

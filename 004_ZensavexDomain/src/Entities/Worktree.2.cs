using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One checkout of a repository — the main checkout plus every `git worktree add`
/// registration.
///
/// Path is the natural key: worktrees have no UUIDv7 reachable from `git worktree list`,
/// so we use the folder path as the strong ID. The row's Id (untyped Guid) still exists
/// for EF's sake.
/// </summary>
public class Worktree
{
    private string? _branchName;
    private Sha? _headSha;
    private bool _isPrimary;
    private bool _isLocked;
    private string? _lockReason;
    private bool _isPrunable;
    private string? _prunableReason;
    private Guid _repositoryId;
    private WorktreePurpose _purpose;
    private string? _baseBranch;
    private string? _harnessKind;
    private string? _harnessCommand;
    private Guid? _claudeProfileId;
    private string? _initialPrompt;
    private ProviderKind? _sourceIssueProvider;
    private int? _sourceIssueNumber;
    private string? _sourceIssueTitle;
    private string? _sourceIssueUrl;
    /// <summary>
    /// This default only applies when no factory sets the value; Create, Register and Discovered
    /// all overwrite it with the caller's timestamp.
    /// </summary>
    private DateTime _lastActivityAt = DateTime.UtcNow;

    /// <summary>Row id.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Natural key — the worktree's own folder path.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>FK to the repository this worktree belongs to.</summary>
    public Guid RepositoryId
    {
        get => _repositoryId;
        init => _repositoryId = value;
    }

    /// <summary>Navigation to the owning repository.</summary>
    public Repository? Repository { get; set; }

    /// <summary>
    /// Last known HEAD commit. This is a cache of state that lives outside Zensavex (in git).
    /// </summary>
    public Sha? HeadSha
    {
        get => _headSha;
        init => _headSha = value;
    }

    /// <summary>Branch name. Null when the worktree is in detached-HEAD state.</summary>
    public string? BranchName
    {
        get => _branchName;
        init => _branchName = value;
    }

    /// <summary>True when git reports this as the repository's main working tree.</summary>
    public bool IsPrimary
    {
        get => _isPrimary;
        init => _isPrimary = value;
    }

    /// <summary>True if `.git/worktrees/&lt;name&gt;/locked` exists.</summary>
    public bool IsLocked
    {
        get => _isLocked;
        init => _isLocked = value;
    }

    /// <summary>Reason from `git worktree lock --reason 'X'`. Null when unlocked or no reason given.</summary>
    public string? LockReason
    {
        get => _lockReason;
        init => _lockReason = value;
    }

    /// <summary>True when the gitdir's target no longer exists (folder deleted). Safe to prune.</summary>
    public bool IsPrunable
    {
        get => _isPrunable;
        init => _isPrunable = value;
    }

    /// <summary>Reason git gave for the worktree being prunable. Null when not prunable.</summary>
    public string? PrunableReason
    {
        get => _prunableReason;
        init => _prunableReason = value;
    }

    /// <summary>
    /// Last time this worktree saw activity. Drives aging.
    /// Bumped on git observations, in-app commits and branch switches.
    /// </summary>
    public DateTime LastActivityAt
    {
        get => _lastActivityAt;
        init => _lastActivityAt = value;
    }

    /// <summary>When this Zensavex row was first created.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    // Provenance — why this worktree exists. Set at creation by `Create` / `Register`.
    // The main-checkout designation and an auto-detected harness descriptor can still be
    // recorded later.

    /// <summary>What created this checkout (new-work flow, attach, adhoc, or the main checkout).</summary>
    public WorktreePurpose Purpose
    {
        get => _purpose;
        init => _purpose = value;
    }

    /// <summary>The linked <see cref="TicketRef"/> this work is about, if any.</summary>
    public Guid? TicketRefId { get; init; }

    /// <summary>Navigation to the linked ticket. Null when there's no ticket link or the row is missing.</summary>
    public TicketRef? TicketRef { get; set; }

    /// <summary>Branch this work forked from (the picked base). Null for the main checkout / attach / adhoc without a base.</summary>
    public string? BaseBranch
    {
        get => _baseBranch;
        init => _baseBranch = value;
    }

    // Source-issue provenance — how a ticket *started* this branch; it is distinct from
    // `TicketRefId`. The title/url are denormalized so the card stays renderable without
    // re-fetching.

    /// <summary>Provider the source issue came from (GitHub / Azure DevOps).</summary>
    public ProviderKind? SourceIssueProvider
    {
        get => _sourceIssueProvider;
        init => _sourceIssueProvider = value;
    }

    /// <summary>Provider-native issue/work-item number.</summary>
    public int? SourceIssueNumber
    {
        get => _sourceIssueNumber;
        init => _sourceIssueNumber = value;
    }

    /// <summary>Issue title at the time the worktree was created.</summary>
    public string? SourceIssueTitle
    {
        get => _sourceIssueTitle;
        init => _sourceIssueTitle = value;
    }

    /// <summary>Web URL of the source issue.</summary>
    public string? SourceIssueUrl
    {
        get => _sourceIssueUrl;
        init => _sourceIssueUrl = value;
    }

    /// <summary>Snapshot harness descriptor.</summary>
    public string? HarnessKind
    {
        get => _harnessKind;
        init => _harnessKind = value;
    }

    /// <summary>Snapshot agent command line as typed in the new-work flow.</summary>
    public string? HarnessCommand
    {
        get => _harnessCommand;
        init => _harnessCommand = value;
    }

    /// <summary>Snapshot Claude <c>--profile</c> id; null = default runtime.</summary>
    public Guid? ClaudeProfileId
    {
        get => _claudeProfileId;
        init => _claudeProfileId = value;
    }

    /// <summary>Optional one-liner handed to the agent CLI at launch.</summary>
    public string? InitialPrompt
    {
        get => _initialPrompt;
        init => _initialPrompt = value;
    }

    // Cloud-session provenance — set once at creation when the new-work flow launched a cloud
    // session. Nulls = no cloud session.

    /// <summary>Session id of the cloud session, or null.</summary>
    public string? CloudSessionId { get; init; }

    /// <summary>Web URL of the cloud session, or null.</summary>
    public string? CloudSessionUrl { get; init; }

    /// <summary>
    /// Creates a brand-new worktree row for a registration Zensavex is making itself.
    /// Sets the full git snapshot: this caller has just created the directory and already
    /// knows its own branch, HEAD, purpose, and source issue.
    /// </summary>
    public static Worktree Create(
        Guid repositoryId,
        string path,
        string? branchName,
        Sha? headSha,
        WorktreePurpose purpose,
        string? baseBranch,
        Guid? ticketRefId,
        SourceIssueRef? sourceIssue,
        string? harnessKind,
        string? harnessCommand,
        Guid? claudeProfileId,
        string? initialPrompt,
        CloudSessionRef? cloudSession,
        DateTime createdAtUtc) => new()
        {
            RepositoryId = repositoryId,
            Path = path,
            BranchName = branchName,
            HeadSha = headSha,
            IsPrimary = false,
            Purpose = purpose,
            TicketRefId = ticketRefId,
            BaseBranch = baseBranch,
            SourceIssueProvider = sourceIssue?.Provider,
            SourceIssueNumber = sourceIssue?.Number,
            SourceIssueTitle = sourceIssue?.Title,
            SourceIssueUrl = sourceIssue?.Url,
            HarnessKind = harnessKind,
            HarnessCommand = harnessCommand,
            ClaudeProfileId = claudeProfileId,
            InitialPrompt = initialPrompt,
            CloudSessionId = cloudSession?.SessionId,
            CloudSessionUrl = cloudSession?.Url,
            CreatedAt = createdAtUtc,
            LastActivityAt = createdAtUtc,
        };

    /// <summary>
    /// Creates a worktree row for a registration Zensavex *reads* rather than makes, applying the
    /// registration's repository and git facts in one step (see <see cref="ApplyRegistration"/>).
    /// </summary>
    public static Worktree Register(
        string path,
        WorktreeRegistration registration,
        DateTime createdAtUtc)
    {
        var worktree = new Worktree
        {
            Path = path,
            IsPrimary = false,
            CreatedAt = createdAtUtc,
            LastActivityAt = createdAtUtc,
        };
        // Register leaves Purpose and RepositoryId at their defaults in the initializer;
        // ApplyRegistration sets both. The harness, prompt and source-issue fields stay null
        // unless the registration supplies them.
        worktree.ApplyRegistration(registration);
        return worktree;
    }

    /// <summary>
    /// Creates a worktree row for a checkout Zensavex didn't create, importing it as an automatic
    /// (<see cref="WorktreePurpose.Auto"/>) checkout.
    /// </summary>
    public static Worktree Discovered(
        Guid repositoryId,
        string path,
        WorktreeGitFacts facts,
        DateTime discoveredAtUtc)
    {
        // A discovered checkout is always tagged Auto here. ApplyGitFacts never changes Purpose,
        // so later observations keep it Auto until DesignateMainCheckout changes it.
        var worktree = new Worktree
        {
            RepositoryId = repositoryId,
            Path = path,
            Purpose = WorktreePurpose.Auto,
            CreatedAt = discoveredAtUtc,
            LastActivityAt = discoveredAtUtc,
        };
        // This also sets IsPrimary from git and bumps LastActivityAt to the same discovery time,
        // so CreatedAt equals LastActivityAt on a fresh row.
        worktree.ApplyGitFacts(facts, discoveredAtUtc);
        return worktree;
    }

    /// <summary>
    /// Records a live git observation. Deliberately does not touch <see cref="Purpose"/>, the
    /// origin fields, or <see cref="RepositoryId"/>. Bumps <see cref="LastActivityAt"/>.
    /// </summary>
    public void ApplyGitFacts(WorktreeGitFacts facts, DateTime observedAtUtc)
    {
        // Every git field is overwritten, nulls included. An observation with no branch (detached
        // HEAD) or no lock reason clears the previous value and does not keep it.
        _branchName = facts.BranchName;
        _headSha = facts.HeadSha;
        _isPrimary = facts.IsPrimary;
        _isLocked = facts.IsLocked;
        _lockReason = facts.LockReason;
        _isPrunable = facts.IsPrunable;
        _prunableReason = facts.PrunableReason;
        // Any observation counts as activity, even one where nothing changed, so aging restarts on
        // every refresh.
        _lastActivityAt = observedAtUtc;
    }

    /// <summary>
    /// Applies a registration's repository, branch, HEAD, purpose and base branch. The harness
    /// fields, Claude profile, initial prompt and source issue are only written when the
    /// registration supplies them; otherwise the current values are kept.
    /// </summary>
    public void ApplyRegistration(WorktreeRegistration registration)
    {
        // Unlike the optional fields below, repository, branch, HEAD, purpose and base branch are
        // written unconditionally; a null BranchName or HeadSha in the registration clears the
        // stored value.
        Guid repositoryId = registration.RepositoryId;
        _repositoryId = repositoryId;

        string? branchName = registration.BranchName;
        _branchName = branchName;

        Sha? headSha = registration.HeadSha;
        _headSha = headSha;

        WorktreePurpose purpose = registration.Purpose;
        _purpose = purpose;

        string? baseBranch = registration.BaseBranch;
        _baseBranch = baseBranch;

        // Empty and null both mean "not supplied", so a registration can never blank out an
        // existing harness, command or prompt. A whitespace-only value does count as supplied and
        // is written.
        if (!string.IsNullOrEmpty(registration.HarnessKind))
        {
            _harnessKind = registration.HarnessKind;
        }

        if (!string.IsNullOrEmpty(registration.HarnessCommand))
        {
            _harnessCommand = registration.HarnessCommand;
        }

        // A null profile id keeps the current one; a registration cannot reset the profile to the
        // default runtime.
        if (registration.ClaudeProfileId is Guid claudeProfileId)
        {
            _claudeProfileId = claudeProfileId;
        }

        if (!string.IsNullOrEmpty(registration.InitialPrompt))
        {
            _initialPrompt = registration.InitialPrompt;
        }

        // The four issue fields are copied as a group, so they always come from the same source
        // issue.
        if (registration.SourceIssue is { } sourceIssue)
        {
            _sourceIssueProvider = sourceIssue.Provider;
            _sourceIssueNumber = sourceIssue.Number;
            _sourceIssueTitle = sourceIssue.Title;
            _sourceIssueUrl = sourceIssue.Url;
        }
    }

    /// <summary>Bumps the recorded HEAD after an in-app commit. Bumps <see cref="LastActivityAt"/>.</summary>
    public void RecordHeadAdvanced(Sha headSha, DateTime atUtc)
    {
        _headSha = headSha;
        _lastActivityAt = atUtc;
    }

    /// <summary>Records a <c>switch</c> the user made in the terminal; bumps LastActivityAt.</summary>
    public void RecordBranchSwitched(string branchName, Sha? headSha, DateTime atUtc)
    {
        _branchName = branchName;
        // A null HEAD keeps the previous SHA, so after a switch without a known HEAD the stored
        // SHA may still belong to the old branch.
        if (headSha is Sha sha)
        {
            _headSha = sha;
        }

        _lastActivityAt = atUtc;
    }

    /// <summary>
    /// Selects this worktree as the repository's <see cref="WorktreePurpose.Main"/> checkout.
    /// Returns true when the purpose changed. An agent workspace can't be designated.
    /// </summary>
    public bool DesignateMainCheckout()
    {
        // The check on Agent comes first, so an agent workspace throws rather than returning
        // false. Every other purpose, Auto included, becomes Main.
        if (_purpose == WorktreePurpose.Agent)
            throw new InvalidOperationException("An agent workspace can't be the repository's main checkout.");
        // Returning false here lets callers skip a save when nothing changed.
        if (_purpose == WorktreePurpose.Main)
            return false;
        _purpose = WorktreePurpose.Main;
        return true;
    }

    /// <summary>
    /// Records an auto-detected harness descriptor only when none is recorded yet. Returns true
    /// when it wrote.
    /// </summary>
    public bool TryRecordHarnessKind(string harnessKind)
    {
        // Whitespace-only input is rejected as a detection. The existing-value check below uses
        // IsNullOrEmpty, so a stored whitespace value still blocks a later write.
        if (string.IsNullOrWhiteSpace(harnessKind))
            return false;

        if (!string.IsNullOrEmpty(_harnessKind))
            return false;

        _harnessKind = harnessKind;
        return true;
    }

    /// <summary>Renames the branch named by this worktree (what `git branch -m` produces).</summary>
    public void RenameBranch(string newName) => _branchName = newName;

    /// <summary>
    /// This changes only the in-memory state and does not bump LastActivityAt. The given reason
    /// replaces any earlier one.
    /// </summary>
    public void MarkLocked(string reason)
    {
        _isLocked = true;
        _lockReason = reason;
    }

    /// <summary>
    /// The reason is cleared along with the flag, so an unlocked row never keeps a stale reason.
    /// </summary>
    public void MarkUnlocked()
    {
        _isLocked = false;
        _lockReason = null;
    }
}

using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One checkout of a repository's working tree: its primary worktree or a linked one.
/// </summary>
public class Worktree
{
    /// <summary>
    /// Id and CreatedAt default when the entity is built. The factories below override CreatedAt,
    /// but Id always keeps its fresh default.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Path { get; init; }

    private string? _branchName;
    public string? BranchName
    {
        get => _branchName;
        init => _branchName = value;
    }
    private Sha? _headSha;
    public Sha? HeadSha
    {
        get => _headSha;
        init => _headSha = value;
    }
    private bool _isPrimary;
    public bool IsPrimary
    {
        get => _isPrimary;
        init => _isPrimary = value;
    }
    private bool _isLocked;
    public bool IsLocked
    {
        get => _isLocked;
        init => _isLocked = value;
    }
    private string? _lockReason;
    public string? LockReason
    {
        get => _lockReason;
        init => _lockReason = value;
    }
    private bool _isPrunable;
    public bool IsPrunable
    {
        get => _isPrunable;
        init => _isPrunable = value;
    }
    private string? _prunableReason;
    public string? PrunableReason
    {
        get => _prunableReason;
        init => _prunableReason = value;
    }

    private Guid _repositoryId;
    public Guid RepositoryId
    {
        get => _repositoryId;
        init => _repositoryId = value;
    }

    private DateTime _lastActivityAt = DateTime.UtcNow;
    public DateTime LastActivityAt
    {
        get => _lastActivityAt;
        init => _lastActivityAt = value;
    }

    private WorktreePurpose _purpose;
    public WorktreePurpose Purpose
    {
        get => _purpose;
        init => _purpose = value;
    }

    private string? _baseBranch;
    public string? BaseBranch
    {
        get => _baseBranch;
        init => _baseBranch = value;
    }

    public Guid? TicketRefId { get; init; }

    private string? _harnessKind;
    public string? HarnessKind
    {
        get => _harnessKind;
        init => _harnessKind = value;
    }

    private string? _harnessCommand;
    public string? HarnessCommand
    {
        get => _harnessCommand;
        init => _harnessCommand = value;
    }

    private Guid? _claudeProfileId;
    public Guid? ClaudeProfileId
    {
        get => _claudeProfileId;
        init => _claudeProfileId = value;
    }

    private string? _initialPrompt;
    public string? InitialPrompt
    {
        get => _initialPrompt;
        init => _initialPrompt = value;
    }

    private string? _agentTitle;
    public string? AgentTitle
    {
        get => _agentTitle;
        init => _agentTitle = value;
    }

    private ProviderKind? _sourceIssueProvider;
    public ProviderKind? SourceIssueProvider
    {
        get => _sourceIssueProvider;
        init => _sourceIssueProvider = value;
    }

    private int? _sourceIssueNumber;
    public int? SourceIssueNumber
    {
        get => _sourceIssueNumber;
        init => _sourceIssueNumber = value;
    }

    private string? _sourceIssueTitle;
    public string? SourceIssueTitle
    {
        get => _sourceIssueTitle;
        init => _sourceIssueTitle = value;
    }

    private string? _sourceIssueUrl;
    public string? SourceIssueUrl
    {
        get => _sourceIssueUrl;
        init => _sourceIssueUrl = value;
    }

    /// <summary>An agent's cloud session id; the only reference needed to reconnect it.</summary>
    public string? CloudSessionId { get; init; }

    /// <summary>The session page in the provider's site, where one is its URL.</summary>
    public string? CloudSessionUrl { get; init; }

    /// <summary>When Zensavex made the worktree; discovery leaves it at the moment it found one.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public Repository Repository { get; set; } = null!;
    public TicketRef? TicketRef { get; set; }

    /// <summary>
    /// Always a linked, non-primary checkout. LastActivityAt starts equal to CreatedAt, and a null
    /// source issue or cloud session leaves those fields null.
    /// </summary>
    public static Worktree Create(
        Guid repositoryId,
        string path,
        string branchName,
        Sha? headSha,
        WorktreePurpose purpose,
        string baseBranch,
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
            LastActivityAt = createdAtUtc
        };

    /// <summary>A worktree Zensavex knows but didn't make — created externally or found
    /// after a prune. </summary>
    public static Worktree Register(
        string path,
        WorktreeRegistration registration,
        DateTime createdAtUtc)
    {
        // RepositoryId is left out here because ApplyRegistration sets it, along with branch,
        // head, purpose and base.
        var worktree = new Worktree
        {
            Path = path,
            IsPrimary = false,
            CreatedAt = createdAtUtc,
            LastActivityAt = createdAtUtc,
        };
        worktree.ApplyRegistration(registration);
        return worktree;
    }

    /// <summary>A worktree a rescan turned up, found rather than made; its purpose is
    /// left automatic and git's facts fill in the rest.</summary>
    public static Worktree Discovered(
        Guid repositoryId,
        string path,
        WorktreeGitFacts facts,
        DateTime discoveredAtUtc)
    {
        var worktree = new Worktree
        {
            RepositoryId = repositoryId,
            Path = path,
            Purpose = WorktreePurpose.Auto,
            CreatedAt = discoveredAtUtc,
            LastActivityAt = discoveredAtUtc,
        };
        // Git's facts override IsPrimary and LastActivityAt, so a discovered primary checkout
        // reads as primary, unlike Create.
        worktree.ApplyGitFacts(facts, discoveredAtUtc);
        return worktree;
    }

    /// <summary>Replaces what git reports about the checkout.</summary>
    public void ApplyGitFacts(WorktreeGitFacts facts, DateTime observedAtUtc)
    {
        // Every git-reported field is overwritten, nulls included, so a detached head clears the
        // branch name.
        _branchName = facts.BranchName;
        _headSha = facts.HeadSha;
        _isPrimary = facts.IsPrimary;
        _isLocked = facts.IsLocked;
        _lockReason = facts.LockReason;
        _isPrunable = facts.IsPrunable;
        _prunableReason = facts.PrunableReason;
        _lastActivityAt = observedAtUtc;
    }

    /// <summary>Whatever the caller actually knows. Values it doesn't know are left alone:
    /// the cloud session is one the caller created over there, from this client, and may
    /// run on another device, so this device can't know what to write.</summary>
    public void ApplyRegistration(WorktreeRegistration registration)
    {
        // These five are overwritten unconditionally, even with nulls. The fields below change
        // only when the registration carries a value.
        _repositoryId = registration.RepositoryId;
        _branchName = registration.BranchName;
        _headSha = registration.HeadSha;
        _purpose = registration.Purpose;
        _baseBranch = registration.BaseBranch;

        // An empty string counts as unknown here, the same as null.
        if (registration.HarnessKind is { Length: > 0 }) _harnessKind = registration.HarnessKind;
        if (registration.HarnessCommand is { Length: > 0 }) _harnessCommand = registration.HarnessCommand;
        if (registration.ClaudeProfileId is { } profileId) _claudeProfileId = profileId;
        if (registration.InitialPrompt is { Length: > 0 }) _initialPrompt = registration.InitialPrompt;

        // The issue fields move together, so the four never mix values from two different issues.
        if (registration.SourceIssue is { } issue)
        {
            _sourceIssueProvider = issue.Provider;
            _sourceIssueNumber = issue.Number;
            _sourceIssueTitle = issue.Title;
            _sourceIssueUrl = issue.Url;
        }
    }

    public void RecordHeadAdvanced(Sha headSha, DateTime atUtc)
    {
        _headSha = headSha;
        _lastActivityAt = atUtc;
    }

    public void RecordBranchSwitched(string branchName, Sha? headSha, DateTime atUtc)
    {
        _branchName = branchName;
        // A null head keeps the previous SHA. Only the branch name and activity time always
        // change.
        if (headSha is { } sha) _headSha = sha;
        _lastActivityAt = atUtc;
    }

    /// <summary>Records that this checkout is the repository's main one. Returns whether it
    /// changed: an agent workspace is never the main checkout, and a checkout that already
    /// is one has nothing to record.</summary>
    public bool DesignateMainCheckout()
    {
        // This check runs before the Main check, so an agent worktree throws even though its
        // purpose could never be Main.
        if (_purpose == WorktreePurpose.Agent)
            throw new InvalidOperationException(
                "An agent workspace can't be the repository's main checkout.");
        if (_purpose == WorktreePurpose.Main) return false;

        _purpose = WorktreePurpose.Main;
        return true;
    }

    /// <summary>Records the harness a discovered agent's worktree runs — from the
    /// inference a rescan can make, not a choice anyone made at creation. Only where
    /// nothing is recorded: an inference is worth its place when it fills a gap, and
    /// an answer a user chose must not be walked back by one.</summary>
    public bool TryRecordHarnessKind(string harnessKind)
    {
        if (string.IsNullOrWhiteSpace(harnessKind)) return false;
        // Any non-empty value already recorded wins, including one set by an earlier inference, so
        // the first inference sticks.
        if (_harnessKind is { Length: > 0 }) return false;

        _harnessKind = harnessKind;
        return true;
    }

    /// <summary>Records the title the agent gave itself, from its terminal title; the
    /// last one wins. Returns whether it was new.</summary>
    public bool RecordAgentTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        var trimmed = title.Trim();
        if (string.Equals(_agentTitle, trimmed, StringComparison.Ordinal)) return false;

        _agentTitle = trimmed;
        return true;
    }

    /// <summary>
    /// Re-registers the checkout under the branch its rename produced. Lock and prune
    /// state are left alone: they can't change in the moment between the two calls.
    /// </summary>
    public void RenameBranch(string newName) => _branchName = newName;

    public void MarkLocked(string reason)
    {
        _isLocked = true;
        _lockReason = reason;
    }

    public void MarkUnlocked()
    {
        _isLocked = false;
        _lockReason = null;
    }
}

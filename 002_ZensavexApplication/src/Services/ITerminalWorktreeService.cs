using Zensavex.Domain.ValueObjects;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// A speculatively-created terminal-launch worktree (see
/// <see cref="ITerminalWorktreeService.CreateSpeculativeTerminalWorktreeAsync"/>) not
/// yet claimed by a confirmed launch. Carries the <see cref="RepositoryId"/> it was
/// created under and its <see cref="LocalPath"/>.
/// </summary>
public sealed record SpeculativeTerminalWorktree(Guid RepositoryId, string LocalPath, string BranchName = "", string BaseBranch = "")
{
    public string Path => LocalPath;
}

/// <summary>
/// Creates terminal-session worktrees. The speculative path works in steps: Create, then either
/// Adopt or Discard. Folders never adopted or discarded are removed by
/// CleanupOrphanedSpeculativeWorktreesAsync. Every create and adopt method returns the local path
/// of the worktree.
/// </summary>
public interface ITerminalWorktreeService
{
    /// <summary>
    /// Creates a new, dedicated worktree for a terminal session and returns its
    /// local path.
    /// </summary>
    /// <param name="sourceIssue">
    /// Optional issue the session is started from; persisted on the worktree row.
    /// </param>
    /// <param name="cloudSession">
    /// Optional cloud session reference; persisted on the worktree row.
    /// </param>
    /// <param name="claudeProfileId">
    /// The Claude profile the session is launched with.
    /// </param>
    /// <param name="initialPrompt">
    /// Optional prompt handed to the agent at launch.
    /// </param>
    Task<string> CreateTerminalWorktreeAsync(
        Guid repositoryId,
        string? baseBranch = null,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        CloudSessionRef? cloudSession = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Variant of <see cref="CreateTerminalWorktreeAsync"/> for PR-derived terminal sessions:
    /// the worktree is created on the branch described by <paramref name="checkout"/>
    /// instead of a fresh branch.
    /// </summary>
    Task<string> CreateTerminalWorktreeForPrAsync(
        Guid repositoryId,
        PrCheckoutIntent checkout,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Materializes a terminal-session worktree speculatively, before the user has
    /// confirmed the launch dialog.
    /// </summary>
    Task<SpeculativeTerminalWorktree> CreateSpeculativeTerminalWorktreeAsync(
        Guid repositoryId,
        string? baseBranch = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms a speculative worktree (see
    /// <see cref="CreateSpeculativeTerminalWorktreeAsync"/>) and launches it like
    /// <see cref="CreateTerminalWorktreeAsync"/>.
    /// </summary>
    Task<string> AdoptSpeculativeTerminalWorktreeAsync(
        SpeculativeTerminalWorktree speculative,
        SourceIssueRef? sourceIssue = null,
        string? harnessKind = null,
        string? harnessCommand = null,
        Guid? claudeProfileId = null,
        string? initialPrompt = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a speculative worktree that was not adopted.
    /// </summary>
    Task DiscardSpeculativeTerminalWorktreeAsync(
        SpeculativeTerminalWorktree speculative,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes worktree folders created speculatively but never adopted.
    /// </summary>
    Task CleanupOrphanedSpeculativeWorktreesAsync(CancellationToken cancellationToken = default);
}

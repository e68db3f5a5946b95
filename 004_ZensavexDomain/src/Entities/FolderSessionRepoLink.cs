/*
 * Records how one source repository takes part in a folder session: its paths, branches, baseline
 * commit, and the repository and worktree rows it points to. FolderSession changes the worktree
 * path and row ids after creation through RecordWorktree and Relink.
 */
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

public class FolderSessionRepoLink
{
    public Guid Id { get; init; }
    public Guid FolderSessionId { get; init; }
    public required string SourceRelativePath { get; init; }
    public required string SourceRepositoryPath { get; init; }
    public required string CommonGitDir { get; init; }
    private string _sessionWorktreePath = string.Empty;
    private Guid? _repositoryId;
    private Guid? _worktreeId;
    public required string SessionWorktreePath
    {
        get => _sessionWorktreePath;
        init => _sessionWorktreePath = value;
    }
    public string? SourceBranch { get; init; }
    public Sha BaselineCommit { get; init; }
    public required string SessionBranch { get; init; }
    public Guid? RepositoryId
    {
        get => _repositoryId;
        init => _repositoryId = value;
    }
    public Guid? WorktreeId
    {
        get => _worktreeId;
        init => _worktreeId = value;
    }
    public Guid? SourceCheckoutWorktreeId { get; init; }
    public FolderSession? FolderSession { get; set; }
    /// <summary>
    /// FolderSession calls this only after checking that the session is Preparing and no different
    /// worktree id is recorded.
    /// </summary>
    internal void RecordWorktree(Guid worktreeId, string sessionWorktreePath)
    {
        _worktreeId = worktreeId;
        _sessionWorktreePath = sessionWorktreePath;
    }

    /// <summary>
    /// The link follows the checkout to its new repository and worktree rows.
    /// </summary>
    internal void Relink(Guid repositoryId, Guid worktreeId)
    {
        // SessionWorktreePath is left as it was; only the two row ids move.
        _repositoryId = repositoryId;
        _worktreeId = worktreeId;
    }
}

/*
 * Migration outcome: repository id, bare and worktree paths, and whether the original was removed.
 */
namespace Zensavex.Domain.Dto;

public record MigrateToWorktreeResult(
    Guid RepositoryId,
    string BarePath,
    string PrimaryWorktreePath,
    bool OriginalRemoved);

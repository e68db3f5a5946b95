/*
 * Migration inputs: repository id, bare and worktree paths, optional origin, branch and removal
 * flag.
 */
namespace Zensavex.Domain.Dto;

public record MigrateToWorktreeRequest(
    Guid RepositoryId,
    string BarePath,
    string PrimaryWorktreePath,
    string? OriginUrl,
    string DefaultBranch,
    bool RemoveOriginalDirectory);

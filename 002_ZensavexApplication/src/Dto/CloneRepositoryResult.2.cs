/*
 * Reports a clone's outcome: bare path, worktree path and repository id.
 */
namespace Zensavex.Application.Dto;

public record CloneRepositoryResult(
    string BarePath,
    string WorktreePath,
    Guid RepositoryId);

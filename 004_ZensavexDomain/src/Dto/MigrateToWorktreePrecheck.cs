/*
 * Result pairing a clean flag with a default branch name.
 */
namespace Zensavex.Domain.Dto;

public record MigrateToWorktreePrecheck(bool IsClean, string DefaultBranch);

/*
 * Immutable result record holding two paths and a repository identifier.
 */
namespace Zensavex.Application.Dto;

public record CloneRepositoryResult(string BarePath, string WorktreePath, Guid RepositoryId);

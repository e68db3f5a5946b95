/*
 * Immutable record pairing a nullable current status with its status options; Empty is a shared
 * instance with neither.
 */
namespace Zensavex.Domain.Dto;

public sealed record IssueStatusSnapshot(
    string? CurrentStatus,
    IReadOnlyList<IssueStatusOption> Options)
{
    public static readonly IssueStatusSnapshot Empty = new(
        CurrentStatus: null,
        Options: Array.Empty<IssueStatusOption>());
}

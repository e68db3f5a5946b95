/*
 * Records an in-progress operation, its head name, onto SHA and conflicted paths.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

public record MergeState(
    InProgressOperation Operation,
    string? HeadName,
    string? OntoSha,
    IReadOnlyList<string> ConflictedPaths)
{
    /// <summary>
    /// Shared value meaning no operation, null names and no conflicts.
    /// </summary>
    public static MergeState None { get; } = new(
        InProgressOperation.None,
        HeadName: null,
        OntoSha: null,
        ConflictedPaths: Array.Empty<string>());
}

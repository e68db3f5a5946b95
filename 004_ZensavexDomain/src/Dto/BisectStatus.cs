namespace Zensavex.Domain.Dto;

/// <summary>
/// Current state of a bisect in progress (or an empty/idle snapshot when
/// nothing is going on).
/// </summary>
public record BisectStatus(
    bool InProgress,
    string? CurrentSha,
    string? CurrentSubject,
    int? RevisionsLeft,
    string? FirstBadSha);

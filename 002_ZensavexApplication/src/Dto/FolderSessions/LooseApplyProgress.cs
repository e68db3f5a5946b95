namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>Progress of one <see cref="LooseApplyPhase"/>: <see cref="Done"/> items out of <see cref="Total"/>.</summary>
public sealed record LooseApplyProgress(LooseApplyPhase Phase, int Done, int Total);

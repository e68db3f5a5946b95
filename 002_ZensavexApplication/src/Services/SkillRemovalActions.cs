using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>Per-provider removal impact: how many tracked files are deployed for the skill. Null when the count
/// cannot be determined — distinct from 0.</summary>
public sealed record SkillRemovalImpact(int? TrackedFiles);

/// <summary>Outcome of a successful local-skill removal.</summary>
/// <param name="TrashedPath">Where unmanaged content was moved, when applicable.</param>
public sealed record SkillRemovalResult(SkillRemovalAction Action, string? TrashedPath);

/// <summary>Thrown by <see cref="ISkillService.RemoveLocalAsync"/> when a disconnect/remove cannot be carried out as
/// the user asked. The message is safe to show verbatim.</summary>
public sealed class SkillRemovalException(string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>True when the failure is specifically "no Trash is available on this platform/volume".</summary>
    public bool NoTrashOnVolume { get; init; }
}

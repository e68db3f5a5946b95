/*
 * Result of a leftover sweep: whether it ran, how many were examined, which were deleted or
 * failed.
 */
namespace Zensavex.Application.Dto;

public record WorkspaceLeftoverSweepReport(
    bool Enabled,
    int Examined,
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Failed)
{
    /// <summary>
    /// One shared instance with zero examined and empty lists, for when sweeping is off.
    /// </summary>
    public static WorkspaceLeftoverSweepReport Disabled { get; } =
        new(false, 0, Array.Empty<string>(), Array.Empty<string>());
}

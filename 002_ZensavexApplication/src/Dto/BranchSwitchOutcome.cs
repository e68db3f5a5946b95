namespace Zensavex.Application.Dto;

/// <summary>
/// What a branch switch left behind. A switch that refuses over local
/// changes does not throw — it comes back with this, so the UI can show a
/// warning instead of a failure. Null Warning is a clean switch.
/// </summary>
public sealed record BranchSwitchOutcome(string Warning)
{
    /// <summary>A switch with nothing to warn about.</summary>
    public static BranchSwitchOutcome Clean { get; } = new(Warning: null);
}

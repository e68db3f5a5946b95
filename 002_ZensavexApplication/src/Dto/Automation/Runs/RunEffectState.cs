namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Event effect state.
/// </summary>
public enum RunEffectState
{
    /// <summary>
    /// Claimed.
    /// </summary>
    Intent,

    /// <summary>
    /// The effect ran.
    /// </summary>
    Done,

    /// <summary>
    /// Recorded as unresolvable, with its reason.
    /// </summary>
    Failed,
}

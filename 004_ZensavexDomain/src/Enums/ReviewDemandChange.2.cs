namespace Zensavex.Domain.Enums;

/// <summary>
/// None is zero: demand did not change.
/// </summary>
public enum ReviewDemandChange
{
    None = 0,

    /// <summary>Demand dropped to zero.</summary>
    Satisfied = 1,

    /// <summary>Demand rose to &gt;=1 (reviewer, escalation, or checks-retrigger).</summary>
    Needed = 2,

    /// <summary>Demand cleared solely by the source PR's auto-archive; the record survives and seeds a clone-time effective rule for the next branch.</summary>
    NeededFromAutoArchive = 3,
}

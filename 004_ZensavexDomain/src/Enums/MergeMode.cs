namespace Zensavex.Domain.Enums;

public enum MergeMode
{
    /// <summary>Server default — no --ff flag.</summary>
    Default = 0,
    /// <summary>
    /// Default is zero and sends no flag. The other modes each select one behaviour.
    /// </summary>
    FastForwardOnly = 1,
    NoFastForward = 2,
    Squash = 3
}

namespace Zensavex.Domain.Graph;

/// <summary>Contract the frontend streamer assumes and the C# row builder must produce
/// (lanes ≤ 8 by construction). Exposed as a named constant rather than a
/// graph option because the value has to agree with the CSS lane palette, and a tunable constant
/// here would invite the two to drift.</summary>
public static class LaneColorContract
{
    /// <summary>Supported lane count; CSS lane colors match.</summary>
    public const int Count = 8;
}

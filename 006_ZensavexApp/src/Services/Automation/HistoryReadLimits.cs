namespace Zensavex.App.Services.Automation;

/// <summary>
/// The record-size limit for reading history lines, in bytes.
/// </summary>
internal sealed record HistoryReadLimits(int MaxLineBytes)
{
    /// <summary>
    /// 262,144 bytes, which is 256 KiB per line.
    /// </summary>
    public static HistoryReadLimits Default { get; } = new(262_144);
}

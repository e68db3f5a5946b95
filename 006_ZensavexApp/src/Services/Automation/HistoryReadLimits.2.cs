namespace Zensavex.App.Services.Automation;

/// <summary>
/// Limits applied while reading imported history. Pulled out so a test can prove the reader holds
/// a bounded amount of memory without having to create a 32 MB transcript.
/// </summary>
internal sealed record HistoryReadLimits(
    long MaxTailBytes,
    int MaxLineChars,
    int MaxPromptsPerFile)
{
    /// <summary>
    /// 32L keeps the byte product in long; the tail cap is 33,554,432 bytes and a line holds at
    /// most 262,144 characters.
    /// </summary>
    public static HistoryReadLimits Default { get; } = new(
        MaxTailBytes: 32L * 1024 * 1024,
        MaxLineChars: 256 * 1024,
        MaxPromptsPerFile: 20_000);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Token counts of Claude API usage: input, output, cache writes and cache reads. Totals add up
/// field by field, so a run's rollup is the sum of its requests.
/// </summary>
public readonly record struct ClaudeTokenTotals(
    long InputTokens,
    long OutputTokens,
    long CacheCreationTokens,
    long CacheReadTokens)
{
    public static ClaudeTokenTotals Zero { get; } = new(0, 0, 0, 0);

    public bool IsZero => InputTokens == 0 && OutputTokens == 0 && CacheCreationTokens == 0 && CacheReadTokens == 0;

    /// <summary>Whether every count is at least <paramref name="other"/>'s.</summary>
    public bool Dominates(ClaudeTokenTotals other) =>
        InputTokens >= other.InputTokens && OutputTokens >= other.OutputTokens
        && CacheCreationTokens >= other.CacheCreationTokens && CacheReadTokens >= other.CacheReadTokens;

    public static ClaudeTokenTotals operator +(ClaudeTokenTotals a, ClaudeTokenTotals b) => new(
        a.InputTokens + b.InputTokens,
        a.OutputTokens + b.OutputTokens,
        a.CacheCreationTokens + b.CacheCreationTokens,
        a.CacheReadTokens + b.CacheReadTokens);
}

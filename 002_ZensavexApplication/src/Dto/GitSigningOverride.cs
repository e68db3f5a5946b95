/*
 * Record of four nullable signing settings.
 */
namespace Zensavex.Application.Dto;

public sealed record GitSigningOverride(
    bool? Sign,
    string? SignRaw,
    string? Key,
    string? Format)
{
    /// <summary>
    /// Single shared instance with every setting null.
    /// </summary>
    public static GitSigningOverride None { get; } = new(Sign: null, SignRaw: null, Key: null, Format: null);
}

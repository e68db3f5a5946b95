namespace Zensavex.Application.Dto;

/// <summary>
/// Prefill for the create-PR flow. Holds the title and body composed for the next pull request.
/// </summary>
public sealed record PrPrefill(string Title, string Body)
{
    /// <summary>
    /// Empty placeholder with neither a title nor a body.
    /// </summary>
    public static readonly PrPrefill Empty = new(null!, null!);
}

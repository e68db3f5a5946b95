namespace Zensavex.Application.Dto;

/// <summary>
/// A single file changed in a pull request, with its inferred status
/// ("Added", "Removed", or "Modified").
/// </summary>
public sealed record PrChangedFile(string FilePath, string Status);

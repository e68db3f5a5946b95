namespace Zensavex.Application.Dto;

/// <summary>
/// Wrapper DTO for PR changed file, providing the shape the frontend expects.
/// </summary>
public sealed record PrChangedFile(string FilePath, string Status);

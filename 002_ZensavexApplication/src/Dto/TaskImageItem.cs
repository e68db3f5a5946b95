namespace Zensavex.Application.Dto;

/// <summary>
/// A persisted image to inject into a task's agent prompt.
/// </summary>
public record TaskImageItem(string AbsolutePath, string? AltText);

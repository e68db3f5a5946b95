namespace Zensavex.Domain.Dto;

/// <summary>
/// Lightweight reference to an image embedded in issue content.
/// </summary>
public record IssueImageRef(string Url, string AltText);

namespace Zensavex.Domain.Dto;

/// <summary>
/// A remote configured on a git repository.
/// Either URL may be null when the config defines none.
/// </summary>
public record GitRemote(string Name, string? FetchUrl, string? PushUrl);

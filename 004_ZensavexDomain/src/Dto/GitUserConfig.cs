namespace Zensavex.Domain.Dto;

/// <summary>
/// The author's git name and email.
/// Each field may be null when the config defines none.
/// </summary>
public record GitUserConfig(string? Name, string? Email);

namespace Zensavex.Domain.Dto;

/// <summary>Small helper DTO for rebase UI options (defaults).</summary>
public record RebaseOptions(
    bool Autosquash = false,
    bool Autostash = false);

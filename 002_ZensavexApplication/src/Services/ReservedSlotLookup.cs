namespace Zensavex.Application.Services;

/// <summary>
/// Pure storage lookup result before session policy chooses the caller language.
/// </summary>
public sealed record ReservedSlotLookup(
    ReservedSlotState State,
    string Path,
    string? Reason);

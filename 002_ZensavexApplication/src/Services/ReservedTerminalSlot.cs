namespace Zensavex.Application.Services;

/// <summary>
/// Terminal-hosting projection of a reserved slot.
/// </summary>
public sealed record ReservedTerminalSlot(
    Guid RepositoryId,
    string SlotId,
    string Path,
    string BranchName);

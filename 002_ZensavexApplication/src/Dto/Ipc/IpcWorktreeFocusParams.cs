/*
 * Immutable request carrying one required WorktreePath string, compared by value.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcWorktreeFocusParams(string WorktreePath);

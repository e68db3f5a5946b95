/*
 * Immutable request in which Cwd is required and SessionId defaults to null.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcTerminalOpenParams(
    string Cwd,
    string? SessionId = null);

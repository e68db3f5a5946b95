/*
 * Immutable reply with one Focused flag, compared by value as a record.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcTerminalOpenResult(bool Focused);

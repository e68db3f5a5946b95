/*
 * Immutable reply with a single Focused flag; equal flags give equal results.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcWorktreeFocusResult(bool Focused);

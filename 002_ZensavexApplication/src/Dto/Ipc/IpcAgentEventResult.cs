/*
 * Immutable reply holding one Matched flag, compared by value as a record.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcAgentEventResult(bool Matched);

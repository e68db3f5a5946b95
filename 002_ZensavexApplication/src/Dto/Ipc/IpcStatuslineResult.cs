/*
 * Immutable reply with one Applied flag, compared by value as a record.
 */
namespace Zensavex.Application.Dto.Ipc;

public sealed record IpcStatuslineResult(bool Applied);

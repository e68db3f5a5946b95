namespace Zensavex.Application.Dto.Ipc;

/// <summary>Result of the run-verb RPC — the host's
/// <c>{ accepted, id?, error? }</c> relayed unchanged.
/// <see cref="Accepted"/> <c>false</c> together with the host's
/// <see cref="Error"/> / <see cref="FieldErrors"/> is a rejection the
/// Launcher must surface, never paper over.</summary>
public sealed record IpcRunVerbResult(
    bool Accepted,
    string? Id = null,
    string? Error = null,
    IReadOnlyList<string>? FieldErrors = null);

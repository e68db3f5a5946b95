namespace Zensavex.Application.Dto.Ipc;

/// <summary>Result of <c>run.status</c>.</summary>
public sealed record IpcRunStatusResult(
    string RunId,
    string Stage,
    string State,
    IReadOnlyList<string> Steps,
    string PendingQuestion,
    string? Exec = null);

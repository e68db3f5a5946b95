namespace Zensavex.Application.Dto.Ipc;

/// <summary>Result of <c>automation.run</c>.</summary>
/// <remarks>Use <c>run.start</c> instead.</remarks>
[Obsolete("Use run.start instead.")]
public sealed record IpcAutomationRunResult(string RunId, string Refusal);

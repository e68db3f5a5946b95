namespace Zensavex.Application.Dto.Ipc;

/// <summary>Params for <c>automation.runs</c>.</summary>
public sealed record IpcAutomationRunsParams(string? Workflow = null, bool IncludeFinished = false);

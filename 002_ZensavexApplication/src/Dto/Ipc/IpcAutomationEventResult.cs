namespace Zensavex.Application.Dto.Ipc;

/// <summary>Result of <c>automation.event</c>.</summary>
/// <remarks>Use <c>event.emit</c> instead.</remarks>
[Obsolete("Use event.emit instead.")]
public sealed record IpcAutomationEventResult(bool Accepted, bool Duplicate, string? RunId = null);

namespace Zensavex.Application.Dto.Ipc;

/// <summary>Params for <c>automation.event</c> — an unprocessed inbound automation event.</summary>
/// <remarks>
/// Use <c>event.emit</c> instead; it runs the full canonical pipeline and is the stable client surface.
/// </remarks>
[Obsolete("Use event.emit instead. automation.event will be removed in a future release.")]
public sealed record IpcAutomationEventParams(
    string Type,
    string? Connection = null,
    string? Key = null,
    string? Dedupe = null,
    string? PayloadJson = null,
    DateTimeOffset? OccurredAt = null);

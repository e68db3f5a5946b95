using System;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A minted link on a run. <see cref="Kind"/> is the opaque domain kind; nothing here interprets it.
/// </summary>
public sealed record RunExtraLink(string Kind, string Url, string Title, string ExecId, DateTimeOffset At);

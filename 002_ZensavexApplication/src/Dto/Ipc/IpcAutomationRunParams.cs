namespace Zensavex.Application.Dto.Ipc;

/// <summary>Params for <c>automation.run</c> — imperative workflow run.</summary>
/// <remarks>
/// Qualified anchor continuation is <c>run.status</c>/<c>run.resume</c> (pour-saf.8.2); this method's
/// <see cref="IssueKey"/> is plain state (a win/open context), not a resume anchor.
/// </remarks>
[Obsolete("Use run.start instead. automation.run will be removed in a future release.")]
public sealed record IpcAutomationRunParams(
    string Workflow,
    string? InputJson = null,
    string? IssueKey = null,
    string? Connection = null);

using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>Snapshot of a single workflow run for status inspection.</summary>
public sealed record RunStatusView(
    string RunId,
    string ExecId,
    string Stage,
    string State,
    IReadOnlyList<string> Steps,
    string? PendingQuestion)
{
    /// <summary>Builds the IPC run-status payload from this view.</summary>
    /// <returns>The wire-level run status result.</returns>
    public IpcRunStatusResult ToIpc()
    {
        // The result's constructor is positional and takes ExecId last, not second as in this
        // view, so keep this argument order if either record's parameters are reordered.
        return new IpcRunStatusResult(
            RunId,
            Stage,
            State,
            Steps,
            PendingQuestion,
            ExecId);
    }
}

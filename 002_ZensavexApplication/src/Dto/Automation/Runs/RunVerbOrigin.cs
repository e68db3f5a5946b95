using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A verb-initiated run's ORIGIN — what the plan engine asks the machine for so the run can
/// name the verb to its renderer (GTUI.20 §21.1, the consumer-surface doctrine of the ADR's
/// fifth amendment (logbook 13926)).
/// </summary>
/// <remarks>
/// The substrate knows only the run machine's own coordinate (<c>(runId, exec)</c>); it cannot
/// invent exec as a generic name for a discriminator it does not own. The CONSUMER verb registry
/// maps a launched COMMAND to its origin at the launch initiation point — <c>IpcController</c>
/// for a UI or headless dispatch, and later the <c>zensavex-exec</c> CLI client — and the runtime
/// HANDS the origin to the machine when it launches the workflow's step group. A file-initiated
/// run (<c>workflow run … --inputs</c>) has NO origin, so the CLI's own <c>workflow run</c>
/// consumer surface and the origin-less default rendering stay byte-unchanged (D0c).
/// </remarks>
public sealed record RunVerbOrigin(string RunId, string Exec, string Token, string Cwd, string? SessionId = null)
{
    /// <summary>
    /// The origin a dispatch's generic coordinate fields carry — the IPC method's run id, exec
    /// and token siblings, and the client's working directory (the Birchfile-parent convention
    /// <c>result.json</c> uses).
    /// </summary>
    public static RunVerbOrigin FromIpc(IpcRunStatusParams p)
    {
        // The fields are copied as they come, without checks. An empty RunId or Exec only makes
        // Key null.
        ArgumentNullException.ThrowIfNull(p);
        return new RunVerbOrigin(p.RunId, p.Exec, p.Token, p.Cwd, p.SessionId);
    }

    /// <summary>The run's execution key, or <see langword="null"/> when the machine carries none.</summary>
    [JsonIgnore]
    public StepKey? Key => RunId is { Length: > 0 } id && Exec is { Length: > 0 } exec ? new StepKey(id, exec) : null;
}

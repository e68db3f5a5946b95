namespace Zensavex.Application.Dto.Ipc;

/// <summary>Parameters of the supervisor-IPC run-verb RPC
/// (<c>"ipc.run-verb"</c>).</summary>
/// <remarks>
/// One record covers every run-scoped <c>supervisor</c> verb action the
/// Launcher brokers. The keys (<c>op</c>/<c>runId</c>/<c>exec</c>/<c>token</c>/<c>cwd</c>
/// plus the per-action verb fields) are carried unchanged.
/// <see cref="Op"/> is the verb name
/// (<c>step</c> | <c>acceptance</c> | <c>record</c> | <c>blocker-request</c> |
/// <c>link</c> | <c>say</c> | <c>ask</c> | <c>propose</c> |
/// <c>run-complete</c>), <see cref="RunId"/>/<see cref="Exec"/>/<see cref="Token"/>
/// /<see cref="Cwd"/>/<see cref="SessionId"/> are the transport/auth fields,
/// and the remaining <b>optional</b> fields carry each verb's flags. The
/// Launcher passes every field through unparsed.</remarks>
public sealed record IpcRunVerbParams(
    string Op,
    string RunId,
    string Exec,
    string Token,
    string Cwd,
    string? SessionId = null,
    // ---- step / acceptance / record / blocker-request / link ---------------
    string? Id = null,
    // ---- step / acceptance -------------------------------------------------
    string? Title = null,
    // ---- step --------------------------------------------------------------
    string? Kind = null,
    // ---- step --------------------------------------------------------------
    string? Status = null,
    // ---- step --------------------------------------------------------------
    string? Detail = null,
    // ---- step --------------------------------------------------------------
    string? Result = null,
    // ---- step --------------------------------------------------------------
    string? Url = null,
    // ---- record ------------------------------------------------------------
    string? Event = null,
    // ---- blocker-request ---------------------------------------------------
    string? On = null,
    // ---- blocker-request ---------------------------------------------------
    IReadOnlyDictionary<string, string>? Match = null,
    // ---- ask ---------------------------------------------------------------
    string? Question = null,
    // ---- ask ---------------------------------------------------------------
    IReadOnlyList<string>? Options = null,
    // ---- ask ---------------------------------------------------------------
    string? Recommendation = null,
    // ---- propose -----------------------------------------------------------
    string? Context = null,
    // ---- propose -----------------------------------------------------------
    string? Change = null,
    // ---- propose -----------------------------------------------------------
    string? Reason = null,
    // ---- say ---------------------------------------------------------------
    string? Summary = null,
    // ---- run-complete ------------------------------------------------------
    string? OutputJson = null,
    // ---- run-complete (opaque client correlation echoed on the result) -----
    string? ClientId = null);

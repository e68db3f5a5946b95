namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// The process-scope handoff from Zensavex's own environment: every spawned process
/// inherits the running instance's endpoint and caller identity by plain process
/// environment inheritance, which the integration children Zensavex launches already
/// rely on. A variable is present only when its value was verified; never a traffic,
/// authorization, recovery, or credential mechanism.
/// </summary>
public static class ZensavexEnvironment
{
    /// <summary>The tab mints its controlling caller string here, beside the agent handoff.</summary>
    public const string TabId = "ZENSAVEX_TAB_ID";

    /// <summary>This process's own accepted endpoint, verified by publish sequence.</summary>
    public const string Cli = "ZENSAVEX_CLI";

    /// <summary>The global run plane: a process Zensavex launches unwrapped gets exactly the target bound to this process lifetime.</summary>
    public const string RunId = "ZENSAVEX_RUN_ID";

    /// <summary>The execution id; required beside <see cref="RunId"/> for an unwrapped run binding.</summary>
    public const string RunExec = "ZENSAVEX_RUN_EXEC";

    /// <summary>The bearer token; held by the binary for its child, never printed.</summary>
    public const string RunToken = "ZENSAVEX_RUN_TOKEN";

    /// <summary>The run's leased outbox directory, removed at step termination.</summary>
    public const string RunOutbox = "ZENSAVEX_RUN_OUTBOX";
}

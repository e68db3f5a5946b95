/*
 * Two constant sets: snake_case IPC error code strings, and upper-case ZENSAVEX_-prefixed
 * environment names for tab, CLI and run values. Being consts, both are compiled into each caller.
 */
namespace Zensavex.Application.Dto.Ipc;

public static class IpcErrorCodes
{
    public const string BadRequest = "bad_request";
    public const string NotFound = "not_found";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string UnknownMethod = "unknown_method";
    public const string Forbidden = "forbidden";
}

public static class ZensavexEnvironment
{
    public const string TabId = "ZENSAVEX_TAB_ID";
    public const string Cli = "ZENSAVEX_CLI";
    public const string RunId = "ZENSAVEX_RUN_ID";
    public const string RunExec = "ZENSAVEX_RUN_EXEC";
    public const string RunToken = "ZENSAVEX_RUN_TOKEN";
    public const string RunOutbox = "ZENSAVEX_RUN_OUTBOX";
}

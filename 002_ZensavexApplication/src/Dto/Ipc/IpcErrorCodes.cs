namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// These strings are the error codes sent over IPC; the CLI and the app must agree on every value.
/// </summary>
public static class IpcErrorCodes
{
    /// <summary>
    /// BadRequest covers malformed input, while Forbidden covers a caller whose verified identity
    /// does not cover the target.
    /// </summary>
    public const string BadRequest = "bad_request";
    public const string NotFound = "not_found";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// UnknownMethod is reported for a method name that is not in IpcMethods.
    /// </summary>
    public const string UnknownMethod = "unknown_method";

    /// <summary>
    /// The peer's verified caller identity does not cover the target (wrong process or tab).
    /// </summary>
    public const string Forbidden = "forbidden";
}

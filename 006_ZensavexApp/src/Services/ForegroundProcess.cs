namespace Zensavex.App.Services;

/// <summary>
/// The process a terminal session is running right now. It crosses the
/// <see cref="PtyTerminalService"/> boundary and is rendered into the terminal
/// header, so it stays free of the platform types that produce it.
/// </summary>
/// <param name="ProcessGroupId">The POSIX process-group id of the job in the foreground.</param>
/// <param name="Command">
/// The command line; this may be only the executable path rather than the
/// exact invocation the user typed.
/// </param>
internal readonly record struct ForegroundProcess(int ProcessGroupId, string Command);

using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex open</c>: asks the running app to continue a Claude Code session in its
/// terminal (<c>terminal.open</c>), starting the app first when it is not running. The session is
/// the one given, else the one this shell runs in (<c>CLAUDE_CODE_SESSION_ID</c>).
/// </summary>
internal static class OpenHandler
{
    /// <summary>How long a freshly launched app has to start answering.</summary>
    internal static readonly TimeSpan LaunchWaitBudget = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan LaunchPollInterval = TimeSpan.FromMilliseconds(250);

    public static async Task<int> RunAsync(
        IGuiClient gui,
        IAppLauncher launcher,
        string? cwd,
        string? sessionId,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        return await CommandGuard.Guarded(async () =>
        {
            string directory = Path.GetFullPath(string.IsNullOrWhiteSpace(cwd) ? Directory.GetCurrentDirectory() : cwd);
            string? session = string.IsNullOrWhiteSpace(sessionId)
                ? AgentEventHandler.ReadEnclosingClaudeSessionFromEnvironment()
                : sessionId.Trim();

            (bool running, string? launchError) = await EnsureRunningAsync(gui, launcher, verbose, ct);
            if (!running)
            {
                CliOutput.Error(launchError is null
                    ? "Zensavex is not running and did not start in time."
                    : $"Zensavex is not running, and it could not be started: {launchError}");
                return 3;
            }

            IpcTerminalOpenResult? result = await gui.InvokeAsync<IpcTerminalOpenResult>(
                IpcMethods.TerminalOpen, new IpcTerminalOpenParams(directory, session), ct);
            if (result is null)
            {
                CliOutput.Error("Zensavex did not answer.");
                return 3;
            }

            CliOutput.Write(
                json
                    ? new { ok = true, focused = result.Focused, cwd = directory, sessionId = session }
                    : session is null
                        ? $"opened  {directory}  in Zensavex"
                        : $"opened  session {session}  {directory}  in Zensavex",
                json);
            return 0;
        }, 2);
    }

    /// <summary>
    /// Pings the app; when nothing answers, launches it and polls until it answers or the budget is
    /// spent. The error is the launcher's when it could not start the app.
    /// </summary>
    internal static async Task<(bool Running, string? Error)> EnsureRunningAsync(
        IGuiClient gui, IAppLauncher launcher, bool verbose, CancellationToken ct, TextWriter? trace = null)
    {
        if (await gui.PingAsync(ct))
        {
            CliOutput.Trace(verbose, "GUI detected", trace);
            return (true, null);
        }

        CliOutput.Trace(verbose, "GUI not running — launching it", trace);
        if (!launcher.TryLaunch(out string? error))
        {
            return (false, error ?? "the launch failed.");
        }

        DateTime deadline = DateTime.UtcNow + LaunchWaitBudget;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(LaunchPollInterval, ct);
            if (await gui.PingAsync(ct))
            {
                return (true, null);
            }
        }
        return (false, null);
    }
}

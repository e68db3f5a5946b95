using Zensavex.App.Services.Telemetry;

namespace Zensavex.App.Services;

/// <summary>
/// Reads whether each agent CLI is installed from the one login shell answer
/// and resolved PATH every caller already shares. A failed probe never
/// reports anything missing.
/// </summary>
public sealed class AgentCliPresence
{
    private readonly LoginShellEnvironment? _loginShell;
    private readonly Func<string, string?> _locate;
    private readonly bool _isWindows;

    public AgentCliPresence(LoginShellEnvironment? loginShell = null)
        : this(loginShell, null, OperatingSystem.IsWindows())
    {
    }

    /// <param name="isWindows">
    /// Injected host seam, so tests can probe either platform's behavior.
    /// </param>
    internal AgentCliPresence(LoginShellEnvironment? loginShell, Func<string, string?>? locate, bool isWindows)
    {
        _loginShell = loginShell;
        // Without an injected locator the disk lookup uses the agent search path, the same one the
        // check uses.
        _locate = locate ?? LocateOnDisk;
        _isWindows = isWindows;
        // The login shell starts at construction so its answer is usually ready before the first
        // probe.
        _loginShell?.Start();
    }

    /// <summary>Every harness, probed together this time.</summary>
    public InstalledHarnesses Probe()
    {
        try
        {
            // Passes null when there is no login shell, so the scan relies on the on-disk lookup
            // alone.
            return HarnessAvailability.ProbeInstalled(
                _locate,
                _loginShell is null ? null : _loginShell.Finds,
                _isWindows);
        }
        catch (Exception)
        {
            // Any probe failure returns Unknown, never NotFound, so nothing reads as missing.
            return InstalledHarnesses.Unknown;
        }
    }

    /// <summary>
    /// Re-login-shell the command-location probe and re-probe. What an
    /// explicit re-check calls so a just-installed CLI shows up. A failed
    /// command re-probe falls back to the cached search path.
    /// </summary>
    public async Task<InstalledHarnesses> RecheckAsync()
    {
        try
        {
            if (_loginShell is not null)
            {
                // Failures here are swallowed; the re-probe below still runs on the cached search
                // path.
                await _loginShell.RecheckCommandsAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
        // The probe does blocking disk lookups, so it runs off the caller's thread.
        return await Task.Run(Probe).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves AND EXECUTES: on Windows a PATHEXT-less name that can't be
    /// run must not read as an installed agent here.
    /// </summary>
    private static string? LocateOnDisk(string baseName)
        => AgentCliLocator.Locate(baseName, CliInstaller.BuildAugmentedPath());
}

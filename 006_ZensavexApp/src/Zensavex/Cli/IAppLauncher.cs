namespace Zensavex.Cli;

/// <summary>
/// Launches the bundled GUI host. Returns <c>false</c> and sets <c>error</c> when the
/// launch fails.
/// </summary>
internal interface IAppLauncher
{
    /// <summary>
    /// Returns true when the launch succeeds; on false, error describes the failure.
    /// </summary>
    bool TryLaunch(out string? error);
}

namespace Zensavex.App.Services;

/// <summary>
/// The OS operations the macOS command-line installer cannot do in managed code:
/// reading a symbolic link's target without following it, creating a symbolic
/// link, and an elevated copy. Extracted behind an interface so the orchestration
/// is unit-testable without a real filesystem symbolic link or an authorization
/// prompt.
/// </summary>
internal interface IMacInstallOps
{
    /// <summary>
    /// Reads where an existing symbolic link points, without following it, so the installer can
    /// tell its own link from a foreign file.
    /// </summary>
    string GetLinkTarget(string linkPath);
    void CreateSymlink(string linkPath, string target);
    /// <summary>
    /// Runs the script with elevation behind an OS authorization prompt. The cancellation token
    /// lets the caller abandon the wait.
    /// </summary>
    Task<ElevatedRunResult> RunElevatedAsync(
        string shellScript, string prompt, CancellationToken cancellationToken);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Installs the <c>zensavex</c> CLI for common-user discoverability. The .dmg
/// (macOS), MSIX (Windows) and AppImage (Linux) bundles cannot modify PATH, so
/// the GUI offers to copy its own binary to a conventional directory. Linux
/// installs the current <c>zensavex</c> client from an adjacent AppImage path;
/// headless/server installs use the DEB/RPM packages.
/// </summary>
public interface ICliInstaller
{
    /// <summary>
    /// Synchronous and side-effect free, so it is cheap enough to call while rendering Settings.
    /// </summary>
    CliInstallStatus GetStatus();

    /// <summary>Install (or repair a stale install) of the bundled CLI.</summary>
    Task<CliInstallResult> InstallAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Move the install ahead of any shadowing <c>zensavex</c> on PATH (a dev
    /// checkout's <c>~/bin</c> symlink, typically), backing an existing entry up
    /// to <c>zensavex.shadowed-by-zensavex-cli.&lt;utc-stamp&gt;</c>. Refuses when
    /// there is no shadow — use <see cref="InstallAsync"/> for the benign cases.
    /// </summary>
    Task<CliInstallResult> RepairShadowingAsync(CancellationToken cancellationToken = default);
}

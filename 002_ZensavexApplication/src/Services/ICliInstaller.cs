using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Installs and repairs the running app's <c>zensavex</c> command-line tool — the link the running
/// build publishes on the user's executable search path plus the enable-if-empty user
/// initialization-file line that keeps it ahead of another installation. A foreign installation
/// is never replaced silently. See <c>docs/design/cli-install.md</c>.
/// </summary>
public interface ICliInstaller
{
	/// <summary>
	/// Reads the current state synchronously, without changing anything.
	/// </summary>
	CliInstallStatus GetStatus();

	/// <summary>Publishes or refreshes <c>zensavex</c> and enables the profile setup if nothing else configured it.</summary>
	Task<CliInstallResult> InstallAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Re-asserts Zensavex's wrapper at the front of the path after another version's would otherwise shadow it,
	/// only where the user configured nothing themselves.
	/// </summary>
	Task<CliInstallResult> RepairShadowingAsync(CancellationToken cancellationToken = default);
}

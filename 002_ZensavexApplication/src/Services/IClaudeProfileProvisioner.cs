using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Prepares an account profile's own configuration directory.
/// </summary>
public interface IClaudeProfileProvisioner
{
	/// <summary>
	/// Prepares the profile's own configuration directory and reports how that went.
	/// </summary>
	Task<ClaudeProfileProvisionResult> ProvisionAsync(
		ClaudeProfile profile,
		CancellationToken cancellationToken = default);
}

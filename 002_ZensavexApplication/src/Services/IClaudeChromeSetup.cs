using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads and sets whether an account profile uses Chrome by default.
/// </summary>
public interface IClaudeChromeSetup
{
	/// <summary>Whether Chrome is on by default for the profile, or null when that cannot be told.</summary>
	bool? IsEnabledByDefault(ClaudeProfile profile);

	/// <summary>
	/// The outcome can be Enabled, NotAttempted or Failed; NotAttempted is not a failure.
	/// </summary>
	Task<ClaudeChromeEnableResult> EnableByDefaultAsync(
		ClaudeProfile profile,
		CancellationToken cancellationToken = default);
}

using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Checks an account profile's sign-in state.
/// </summary>
public interface IClaudeProfileValidator
{
	/// <summary>
	/// Returns the profile's sign-in status, unlike GlobalLoginUnchangedAsync, which checks the
	/// global sign-in.
	/// </summary>
	Task<ClaudeAuthStatus> CheckAsync(ClaudeProfile profile, CancellationToken cancellationToken = default);

	/// <summary>Whether the global sign-in is still the account with <paramref name="expectedEmail"/>.</summary>
	Task<bool> GlobalLoginUnchangedAsync(string expectedEmail, CancellationToken cancellationToken = default);
}

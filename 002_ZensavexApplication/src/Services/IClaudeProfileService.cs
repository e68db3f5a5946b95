using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Stores the account profiles and which one is the default.
/// </summary>
public interface IClaudeProfileService
{
	/// <summary>
	/// ListAsync returns the stored profiles, while GetDisplayListAsync returns the list shaped for
	/// display.
	/// </summary>
	Task<IReadOnlyList<ClaudeProfile>> ListAsync(CancellationToken cancellationToken = default);

	Task<IReadOnlyList<ClaudeProfile>> GetDisplayListAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Always returns a profile, since one profile is the default.
	/// </summary>
	Task<ClaudeProfile> GetDefaultAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// SetDefaultNameAsync picks the default by name; SetDefaultAccountAsync picks it by account
	/// email and label.
	/// </summary>
	Task SetDefaultNameAsync(string name, CancellationToken cancellationToken = default);

	Task SetDefaultAccountAsync(string email, string label, CancellationToken cancellationToken = default);

	Task<ClaudeProfile> GetAsync(Guid id, CancellationToken cancellationToken = default);

	/// <summary>
	/// The id is nullable, so a null id looks up a directory without naming a specific profile.
	/// </summary>
	Task<string> GetConfigDirectoryAsync(Guid? id, CancellationToken cancellationToken = default);

	Task<ClaudeProfile> CreateAsync(string name, CancellationToken cancellationToken = default);

	Task UpdateAsync(ClaudeProfile profile, CancellationToken cancellationToken = default);

	/// <summary>
	/// Records the browser profile directory Zensavex actually found, which can differ from the one it
	/// asked for.
	/// </summary>
	Task SetChromeProfileAsync(Guid id, string chromeProfileDirectory, CancellationToken cancellationToken = default);

	Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
}

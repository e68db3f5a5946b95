namespace Zensavex.Application.Services;

/// <summary>
/// Per-day activity across all repositories, or one repository when an id is given.
/// </summary>
public interface IActivityStatsService
{
	/// <summary>
	/// A null repositoryId gives activity across all repositories; days sets the window length.
	/// </summary>
	Task<IReadOnlyList<DailyActivityPoint>> GetDailyActivityAsync(
		Guid? repositoryId,
		int days,
		CancellationToken ct = default);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Outcome of an on-demand update check. <see cref="Info"/> is populated only
/// when <see cref="Status"/> is <see cref="UpdateCheckStatus.UpdateAvailable"/>;
/// <see cref="CheckedAt"/> records when the check ran (UTC).
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfoDto? Info, DateTimeOffset CheckedAt);

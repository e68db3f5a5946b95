namespace Zensavex.Application.Services;

/// <summary>
/// Snapshot of an available update. <see cref="CurrentVersion"/> is the running
/// app; <see cref="AvailableVersion"/> is the newer release that was found.
/// </summary>
public sealed record UpdateInfoDto(string CurrentVersion, string AvailableVersion);

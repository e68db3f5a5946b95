namespace Zensavex.Application.Services;

/// <summary>
/// Self-update: checks for a newer version, downloads it, and applies it with a restart.
/// </summary>
public interface IUpdateService
{
    /// <summary>Version of the running build.</summary>
    string CurrentVersion { get; }

    /// <summary>The last check's outcome, or null before any check finished.</summary>
    UpdateCheckResult? LastResult { get; }

    /// <summary>Checks for an available update but does not download it.</summary>
    Task<UpdateInfoDto> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Downloads the available update.</summary>
    Task DownloadAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a downloaded update and restarts.
    /// </summary>
    void ApplyAndRestart();
}

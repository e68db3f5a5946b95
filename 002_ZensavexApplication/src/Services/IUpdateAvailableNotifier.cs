namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when a newer update is available. Surfaces
/// subscribe to show an indicator so the update is noticed.
/// </summary>
public interface IUpdateAvailableNotifier
{
    /// <summary>
    /// Carries the details of the available update.
    /// </summary>
    event EventHandler<UpdateInfoDto> UpdateAvailable;
    /// <summary>
    /// Raises UpdateAvailable with the info given.
    /// </summary>
    void NotifyAvailable(UpdateInfoDto info);
}

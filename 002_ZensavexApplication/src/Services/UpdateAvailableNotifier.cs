/*
 * Relays each NotifyAvailable call to UpdateAvailable subscribers synchronously; with none
 * subscribed, nothing happens.
 */
namespace Zensavex.Application.Services;

public sealed class UpdateAvailableNotifier : IUpdateAvailableNotifier
{
    public event EventHandler<UpdateInfoDto>? UpdateAvailable;

    public void NotifyAvailable(UpdateInfoDto info) =>
        UpdateAvailable?.Invoke(this, info);
}

using Zensavex.Application.Services;

namespace Zensavex.Application.Services;

/// <summary>
/// Application-layer pub/sub for "the desktop app window should come to the front". The tray menu's
/// Open command raises this; the desktop client subscribes and calls Avalonia's
/// <c>IClassicDesktopStyleApplicationLifetime.TryShowMainWindow</c> on its UI thread.
/// </summary>
public sealed class AppActivationNotifier : IAppActivationNotifier
{
    /// <summary>Raised when the desktop app window should be brought to the front.</summary>
    public event EventHandler? ActivationRequested;

    /// <summary>Raises <see cref="ActivationRequested"/> on the calling thread; subscribers handle dispatch.</summary>
    public void Notify() => ActivationRequested?.Invoke(this, EventArgs.Empty);
}

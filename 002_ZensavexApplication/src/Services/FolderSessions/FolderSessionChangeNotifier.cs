
namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
///     Relays the folder service's Changed signal across application services.
/// </summary>
public sealed class FolderSessionChangeNotifier : IFolderSessionChangeNotifier
{
    /// <summary>Raised whenever any cached folder snapshot state may have changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Raises the Changed event on the firing thread.</summary>
    public void NotifyChanged()
        => Changed?.Invoke(this, EventArgs.Empty);
}

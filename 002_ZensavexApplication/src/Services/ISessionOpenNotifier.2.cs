namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when a new session should be opened inside an existing
/// desktop UI window.
/// </summary>
public interface ISessionOpenNotifier
{
    /// <summary>
    /// Raised by Notify with the request passed to it.
    /// </summary>
    event EventHandler<SessionOpenRequest> SessionOpenRequested;
    /// <summary>
    /// Raises SessionOpenRequested with the request given.
    /// </summary>
    void Notify(SessionOpenRequest e);
}

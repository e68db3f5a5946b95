namespace Zensavex.Application.Services;

/// <summary>
/// Carries a cwd + optional resumable session id from deeplinks / external callers
/// to the open-session coordinator.
/// </summary>
public sealed record SessionOpenRequest(
    string Cwd,
    string? SessionId);

/// <summary>
/// Raises when something (e.g. a deeplink) asks the app to open an agent session at a given path.
/// </summary>
public sealed class SessionOpenNotifier : ISessionOpenNotifier
{
    public event EventHandler<SessionOpenRequest>? SessionOpenRequested;

    /// <summary>
    /// The request is delivered only to handlers attached at call time; if none are subscribed it
    /// is dropped, not queued.
    /// </summary>
    public void Notify(SessionOpenRequest e) => SessionOpenRequested?.Invoke(this, e);
}

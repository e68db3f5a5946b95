/*
 * Hands a session-open request to whichever handlers subscribed to the event.
 */
namespace Zensavex.Application.Services;

public sealed record SessionOpenRequest(string Cwd, string? SessionId);

public sealed class SessionOpenNotifier : ISessionOpenNotifier
{
    public event EventHandler<SessionOpenRequest>? SessionOpenRequested;

    /// <summary>
    /// The request object goes to each handler unchanged; with no subscribers nothing happens.
    /// </summary>
    public void Notify(SessionOpenRequest e) =>
        SessionOpenRequested?.Invoke(this, e);
}

/*
 * Pairs Notify with a SessionOpenRequested event, both using SessionOpenRequest.
 */
namespace Zensavex.Application.Services;

public interface ISessionOpenNotifier
{
    event EventHandler<SessionOpenRequest>? SessionOpenRequested;
    void Notify(SessionOpenRequest e);
}

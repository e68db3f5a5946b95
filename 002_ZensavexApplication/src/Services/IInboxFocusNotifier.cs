/*
 * Pairs Notify with an InboxFocusRequested event, both using InboxFocusRequest.
 */
namespace Zensavex.Application.Services;

public interface IInboxFocusNotifier
{
    event EventHandler<InboxFocusRequest>? InboxFocusRequested;
    void Notify(InboxFocusRequest request);
}

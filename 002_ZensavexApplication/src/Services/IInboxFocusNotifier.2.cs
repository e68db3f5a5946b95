namespace Zensavex.Application.Services;

/// <summary>
/// In-process fan-out for inbox-focus requests raised by non-UI callers
/// (currently the IPC host when an agent's terminal window is clicked
/// on a desktop notification, or the terminal surface forwarding a
/// deep link from a detached tmux session).
/// </summary>
public interface IInboxFocusNotifier
{
    /// <summary>
    /// Raised on whatever thread called Notify; UI handlers must marshal.
    /// </summary>
    event EventHandler<InboxFocusRequest>? InboxFocusRequested;

    /// <summary>
    /// Each request names the item to select, unlike the payload-free app activation.
    /// </summary>
    void Notify(InboxFocusRequest request);
}

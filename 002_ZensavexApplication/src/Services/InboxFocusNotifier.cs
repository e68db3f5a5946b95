namespace Zensavex.Application.Services;

/// <summary>
/// A request to focus one inbox item. <paramref name="EntityId"/> is the
/// convergence link (session id or review-pr id); <c>null</c> focuses the
/// kind's primary item.
/// </summary>
public sealed record InboxFocusRequest(InboxItemKind Kind, Guid? EntityId = null);

public sealed class InboxFocusNotifier : IInboxFocusNotifier
{
    public event EventHandler<InboxFocusRequest>? InboxFocusRequested;

    /// <summary>
    /// Raised synchronously on the caller's thread; with no subscribers the request is dropped.
    /// </summary>
    public void Notify(InboxFocusRequest request) => InboxFocusRequested?.Invoke(this, request);
}

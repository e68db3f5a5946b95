using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Delivers one webhook callback to an operator's endpoint; the verdict comes back as a result,
/// not an exception (ADR-0009).
/// </summary>
public interface IWebhookCallbackClient
{
    Task<WebhookCallbackResult> SendAsync(WebhookCallbackRequest request, CancellationToken cancellationToken = default);
}

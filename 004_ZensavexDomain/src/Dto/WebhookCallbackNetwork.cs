/*
 * Two-way network classification for a webhook callback; Public is zero and so the default.
 */
namespace Zensavex.Domain.Dto;

public enum WebhookCallbackNetwork
{
    Public,
    Private
}

/*
 * Outcomes of a webhook callback attempt; Answered is zero and so the default.
 */
namespace Zensavex.Domain.Dto;

public enum WebhookCallbackOutcome
{
    Answered,
    AddressRefused,
    NotSent,
    MaybeSent
}

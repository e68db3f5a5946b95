using System;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// One delivery a Zensavex server granted the engine to work: the envelope, the lease it is held under, the generation that claim issued,
/// and when the operation itself expires.
/// </summary>
/// <param name="DeliveryId">The delivery's id.</param>
/// <param name="TriggerId">The trigger the delivery carries.</param>
/// <param name="Envelope">The envelope as the server sent it.</param>
/// <param name="LeaseToken">The lease under which THIS client acts for the delivery.</param>
/// <param name="LeaseUntil">When the lease ends.</param>
/// <param name="Generation">The generation of THIS client's claim.</param>
/// <param name="OpExpiresAt">The end of the delivery's operation.</param>
public sealed record ClaimedDelivery(
    string DeliveryId,
    string TriggerId,
    string Envelope,
    string LeaseToken,
    DateTimeOffset LeaseUntil,
    int Generation,
    DateTimeOffset OpExpiresAt)
{
    /// <summary>Names the delivery without its envelope or lease token.</summary>
    public override string ToString() => $"ClaimedDelivery {{ {DeliveryId}, trigger {TriggerId}, generation {Generation} }}";
}

namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// What a Webhook trigger's Set up hands its modal (see spec 02-3) — everything the operator
/// copies: <see cref="Url"/> into their own system's webhook configuration, and
/// <see cref="CallbackSecret"/> as the secret that system presents with its callbacks.
/// </summary>
/// <param name="TriggerId">The trigger's stable identifier.</param>
/// <param name="Url">The URL event deliveries are POSTed to.</param>
/// <param name="SigningSecret">
/// The signing secret used when signing each event delivery with this webhook.
/// </param>
/// <param name="CallbackSecret">
/// The callback secret callbacks on this trigger present — not the same value
/// as <paramref name="SigningSecret"/>.
/// </param>
public sealed record WebhookSecrets(
    string TriggerId, string Url, string SigningSecret, string CallbackSecret)
{
    /// <summary>
    /// The connection name for this trigger, derived from <see cref="TriggerId"/>.
    /// </summary>
    public string Connection => TriggerId;

    /// <summary>Shows only the trigger's identifier, never the secrets.</summary>
    public override string ToString() => $"WebhookSecrets {{ {TriggerId} }}";
}

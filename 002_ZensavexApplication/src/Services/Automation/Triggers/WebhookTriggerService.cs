using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The webhook trigger's commands over the Zensavex server. This part holds where a trigger's callback secret is kept,
/// which the callback signing reads (<see cref="TriggerCallbackSecrets"/>).
/// </summary>
public sealed partial class WebhookTriggerService
{
    /// <summary>The server-secret key of a trigger's current callback secret.</summary>
    public static ZensavexServerSecretKey CallbackSecretKey(string issuer, string accountId, string triggerId)
    {
        if (!Runs.ExternalTriggers.IsCanonicalUuid(triggerId))
            throw new ArgumentException("A trigger id is a canonical lowercase UUID.", nameof(triggerId));

        return new ZensavexServerSecretKey(issuer, accountId, "webhooks", "callback." + triggerId);
    }
}

namespace Zensavex.Application.Dto.Automation.Triggers;

using Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The Webhook trigger's editor state — what its panel loads with (see spec 02-3's
/// "Webhook specifics").
/// </summary>
/// <param name="Account">The server account the trigger is connected through.</param>
/// <param name="ServerOrigin">The server's origin, or null when there is none.</param>
/// <param name="TriggerId">The trigger's stable identifier — in its callback URL (see spec 02-3).</param>
/// <param name="Url">The URL inbound requests POST the payload to; null until a webhook has been set up.</param>
/// <param name="Paused">True when an inbound request is refused until the trigger is resumed (see spec 02-3).</param>
/// <param name="NeedsNewKey">
/// True when the server's stored key for this trigger does not match the signing secret in this
/// workflow's definition (see spec 02-3's "What a trigger stores").
/// </param>
/// <param name="Push">
/// The repository the payload lands at as a new draft pull request (see spec 02-3), or null
/// when none.
/// </param>
/// <param name="FullAccess">
/// True when installing a repository for a workflow here may approve the grant's repository-
/// management scope.
/// </param>
/// <param name="Problem">
/// A reason this trigger cannot be set up at all, or null when there is none.
/// </param>
public sealed record WebhookTriggerState(
    WebhookAccountState Account,
    string? ServerOrigin,
    string TriggerId,
    string? Url,
    bool Paused,
    bool NeedsNewKey,
    ExternalPushPin? Push,
    bool FullAccess,
    string? Problem)
{
    /// <summary>
    /// How many signed requests this webhook's outbox has given up on after repeated failed deliveries
    /// — zero means no such delivery; a nonzero count is a signal the webhook has broken and
    /// needs restoring.
    /// </summary>
    public int ExpiredDeliveries { get; init; }

    /// <summary>
    /// Trigger state with no account at all — the Webhook panel's state when the editor has
    /// nothing signed in to say.
    /// </summary>
    public static WebhookTriggerState SignedOut { get; } = new(
        WebhookAccountState.SignedOut, ServerOrigin: null, TriggerId: null!,
        Url: null, Paused: false, NeedsNewKey: false, Push: null, FullAccess: false, Problem: null);
}

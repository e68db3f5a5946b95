using Zensavex.Application.Dto.Automation.Triggers;

namespace Zensavex.Application.Services.Automation.Triggers;

// The webhook trigger's commands. Create/update creates an enabled endpoint when the workflow has
// no trigger and replaces the stored one when it does; rotate issues a new secret (shown once);
// delete removes the trigger's YAML plus the endpoint; pause stores an independent flag.
public interface IWebhookTriggerService
{
    /// <summary>
    /// Null fields in the state stand for parts not yet set up.
    /// </summary>
    Task<WebhookTriggerState> GetAsync(
        string workflowId, string nodeId, string connection, CancellationToken ct);

    // Where a payload's string leaves may be pushed (Run page "Send to").
    Task<IReadOnlyList<WebhookPushTarget>> PushTargetsAsync(CancellationToken ct);

    // Create shows the newly issued signing secret exactly once.
    Task<WebhookResult> CreateAsync(WebhookSetupRequest request, CancellationToken ct);
    /// <summary>
    /// Each rotation shows the new secret once; the old one stops working.
    /// </summary>
    Task<WebhookResult> RotateSigningSecretAsync(string triggerId, CancellationToken ct);
    Task<WebhookResult> RotateCallbackSecretAsync(string triggerId, CancellationToken ct);
    /// <summary>
    /// The pause flag is kept separate from the trigger's YAML, so editing the workflow does not
    /// clear it.
    /// </summary>
    Task<WebhookResult> SetPausedAsync(string triggerId, bool paused, CancellationToken ct);
    /// <summary>
    /// Removes the trigger's YAML and the endpoint together.
    /// </summary>
    Task<WebhookResult> DeleteAsync(string triggerId, CancellationToken ct);

    // Makes this device destination-ready.
    Task<WebhookResult> SetUpDeviceKeyAsync(CancellationToken ct);
}

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// What a sign-out's confirmation needs to know about what this
/// device is holding on the account's behalf.
/// <see cref="HasActiveWebhookRuns"/> is about runs in flight, not
/// installed webhooks.
/// </summary>
public sealed record ZensavexSignOutFacts(
    bool HasWebhooksHere,
    bool HasActiveWebhookRuns
)
{
    /// <summary>Nothing held on the account's behalf.</summary>
    public static readonly ZensavexSignOutFacts None = new(
        HasWebhooksHere: false,
        HasActiveWebhookRuns: false
    );
}

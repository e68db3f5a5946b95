using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Application.Services.Automation.Runs;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The callback secret's lifecycle: the current secret, and the previous one during a rotation's window.
/// </summary>
/// <remarks>
/// After the secret is replaced, the retired value is kept under a second server-secret key together with the moment it
/// stops being accepted; an expired or unreadable retired secret is removed when it is next looked up.
/// </remarks>
public sealed class TriggerCallbackSecrets
{
    /// <summary>
    /// How long the previous secret is accepted after a rotation.
    /// </summary>
    public static readonly TimeSpan RotationWindow = TimeSpan.FromHours(24);

    private readonly IZensavexServerSecretStore _store;
    private readonly TimeProvider _time;

    /// <summary>Initializes the instance.</summary>
    public TriggerCallbackSecrets(IZensavexServerSecretStore store, TimeProvider time)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>The server-secret key of a trigger's retired callback secret.</summary>
    public static ZensavexServerSecretKey PreviousKey(string issuer, string accountId, string triggerId)
    {
        if (!ExternalTriggers.IsCanonicalUuid(triggerId))
            throw new ArgumentException("A trigger id is a canonical lowercase UUID.", nameof(triggerId));

        return new ZensavexServerSecretKey(issuer, accountId, "webhooks", "callback-previous." + triggerId);
    }

    /// <summary>The secrets a delivery's answer may be signed with: the current one, then any live retired one.</summary>
    public async Task<IReadOnlyList<string>> SigningSecretsAsync(string issuer, string accountId, string triggerId, CancellationToken ct)
    {
        List<string> secrets = new(capacity: 2);
        string? current = await _store.GetAsync(WebhookTriggerService.CallbackSecretKey(issuer, accountId, triggerId), ct).ConfigureAwait(false);
        // Without a usable current secret nothing can be signed, and the retired one is not
        // offered alone either.
        if (current is not null && TriggerCallbackMessage.IsSecret(current))
            secrets.Add(current);
        else
            return Array.Empty<string>();

        ZensavexServerSecretKey previousKey = PreviousKey(issuer, accountId, triggerId);
        string? stored = await _store.GetAsync(previousKey, ct).ConfigureAwait(false);
        if (stored is not null)
        {
            // Until is compared strictly, so a retired secret stops being accepted at the exact
            // expiry moment.
            if (Previous(stored) is { } previous && previous.Until > _time.GetUtcNow())
            {
                // A retired secret equal to the current one is listed once only.
                if (!string.Equals(previous.Secret, current, StringComparison.Ordinal))
                    secrets.Add(previous.Secret);
            }
            else
            {
                // An expired or unreadable retired secret is removed.
                await _store.DeleteAsync(previousKey, ct).ConfigureAwait(false);
            }
        }
        return secrets;
    }

    /// <summary>Replaces the current secret, keeping the one it replaces accepted for the rotation window.</summary>
    public async Task RotateAsync(string issuer, string accountId, string triggerId, string newSecret, CancellationToken ct)
    {
        if (!TriggerCallbackMessage.IsSecret(newSecret))
            throw new ArgumentException("Not a callback secret.", nameof(newSecret));

        ZensavexServerSecretKey currentKey = WebhookTriggerService.CallbackSecretKey(issuer, accountId, triggerId);
        string? current = await _store.GetAsync(currentKey, ct).ConfigureAwait(false);
        // Only a readable current secret is retired; rotating over nothing, or over an invalid
        // value, leaves any earlier retired secret as it is.
        if (current is not null && TriggerCallbackMessage.IsSecret(current))
        {
            JsonObject record = new()
            {
                ["secret"] = current,
                ["until"] = (_time.GetUtcNow() + RotationWindow).UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
            };
            // The retired secret is stored before the new one replaces it, so the old value is
            // never lost in between.
            await _store.SetAsync(PreviousKey(issuer, accountId, triggerId), record.ToJsonString(), ct).ConfigureAwait(false);
        }
        await _store.SetAsync(currentKey, newSecret, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes both secrets of a trigger.</summary>
    public async Task DeleteAsync(string issuer, string accountId, string triggerId, CancellationToken ct)
    {
        await _store.DeleteAsync(WebhookTriggerService.CallbackSecretKey(issuer, accountId, triggerId), ct).ConfigureAwait(false);
        await _store.DeleteAsync(PreviousKey(issuer, accountId, triggerId), ct).ConfigureAwait(false);
    }

    // The retired secret and the moment it expires, or null for a record that does not read.
    private static (string Secret, DateTimeOffset Until)? Previous(string stored)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(stored) is not System.Text.Json.Nodes.JsonObject node
                || node["secret"] is not System.Text.Json.Nodes.JsonValue secretValue
                || !secretValue.TryGetValue(out string? secret)
                || !TriggerCallbackMessage.IsSecret(secret)
                || node["until"] is not System.Text.Json.Nodes.JsonValue untilValue
                || !untilValue.TryGetValue(out string? until)
                || !DateTimeOffset.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset moment))
            {
                return null;
            }

            return (secret, moment);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// One delivery's envelope as the Zensavex server hands it over in a claim: which delivery and trigger it is, the
/// sender's request id, the event type, when the server received it and until when it may be taken, the payload, and
/// the reply the sender asked for. Written from the delivery receiver, which reads it from a claim and again from the
/// canonical bytes a receipt keeps.
/// </summary>
public sealed class TriggerEnvelope
{
    /// <summary>The longest envelope read, the same bound a claim puts on it.</summary>
    public const int MaxBytes = 512 * 1024;

    private TriggerEnvelope(string deliveryId, string triggerId, string requestId, string? type,
        DateTimeOffset receivedAt, DateTimeOffset expiresAt, RunValue payload, string? replyUrl, string? replySchema,
        byte[] canonical)
    {
        DeliveryId = deliveryId;
        TriggerId = triggerId;
        RequestId = requestId;
        Type = type;
        ReceivedAt = receivedAt;
        ExpiresAt = expiresAt;
        Payload = payload;
        ReplyUrl = replyUrl;
        ReplySchema = replySchema;
        Canonical = canonical;
    }

    public string DeliveryId { get; }

    public string TriggerId { get; }

    /// <summary>The sender's own request id; the delivery id when the sender named none.</summary>
    public string RequestId { get; }

    /// <summary>The sender's event type, when it named one; the run's subject title.</summary>
    public string? Type { get; }

    public DateTimeOffset ReceivedAt { get; }

    public DateTimeOffset ExpiresAt { get; }

    public RunValue Payload { get; }

    /// <summary>Where the sender asked the answer to go, or null.</summary>
    public string? ReplyUrl { get; }

    /// <summary>The schema the sender asked the answer to take, as JSON text, or null.</summary>
    public string? ReplySchema { get; }

    /// <summary>The envelope written back compactly: what a receipt keeps, and reads again.</summary>
    public byte[] Canonical { get; }

    /// <summary>Reads an envelope as a claim carries it.</summary>
    public static TriggerEnvelope Read(string envelope) =>
        Read(Encoding.UTF8.GetBytes(envelope ?? throw new ArgumentNullException(nameof(envelope))));

    /// <summary>Reads an envelope's JSON; anything not shaped as one throws <see cref="TriggerEnvelopeException"/>.</summary>
    public static TriggerEnvelope Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaxBytes)
            throw new TriggerEnvelopeException("envelope_too_large", "The envelope is larger than a delivery may be.");
        JsonObject root;
        try
        {
            root = JsonNode.Parse(bytes) as JsonObject
                   ?? throw new TriggerEnvelopeException("envelope_invalid", "The envelope is not a JSON object.");
        }
        catch (JsonException)
        {
            throw new TriggerEnvelopeException("envelope_invalid", "The envelope is not JSON.");
        }

        var deliveryId = Text(root, "deliveryId");
        var triggerId = Text(root, "triggerId");
        if (!ExternalTriggers.IsCanonicalUuid(deliveryId) || !ExternalTriggers.IsCanonicalUuid(triggerId))
            throw new TriggerEnvelopeException("envelope_invalid", "The envelope names no delivery or trigger.");
        var receivedAt = Time(root, "receivedAt")
                         ?? throw new TriggerEnvelopeException("envelope_invalid", "The envelope has no receivedAt.");
        var expiresAt = Time(root, "expiresAt")
                        ?? throw new TriggerEnvelopeException("envelope_invalid", "The envelope has no expiresAt.");
        var payload = root["payload"] is { } node ? RunValue.ParseJson(node.ToJsonString()) : RunValue.Null;
        var reply = root["reply"] as JsonObject;
        var replySchema = reply?["schema"] is { } schema ? schema.ToJsonString() : null;
        return new TriggerEnvelope(deliveryId!, triggerId!, Text(root, "requestId") ?? deliveryId!, Text(root, "type"),
            receivedAt, expiresAt, payload, reply is null ? null : Text(reply, "url"), replySchema,
            Encoding.UTF8.GetBytes(root.ToJsonString()));
    }

    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue(out string? text) && text.Length > 0 ? text : null;

    private static DateTimeOffset? Time(JsonObject node, string name) =>
        Text(node, name) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : null;
}

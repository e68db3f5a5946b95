using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services.Automation.Triggers;

// The envelope follows the Standard Webhooks convention so an issuer can verify it with an ordinary
// verifier: an id, a timestamp and one or more `v1,`-versioned signatures over
// `"{id}.{timestamp}.{body}"` in base64.
public static class TriggerCallbackMessage
{
    // These payloads are JSON and JSON only, so the HTML-oriented hedging of the default encoder buys
    // nothing. Relaxed escaping still writes every character JSON requires — quotes, backslashes and
    // control characters.
    private static readonly System.Text.Json.JsonSerializerOptions Compact = new()
    {
        Encoder          = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented    = false
    };

    public const string SecretPrefix = "whsec_";

    // Signs with every secret in `secrets`, in the order given; the signatures are space-separated.
    public static string Signature(IReadOnlyList<string> secrets, string messageId, long timestamp, ReadOnlySpan<byte> body)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        // An empty list would produce an empty `webhook-signature` header that no verifier
        // accepts.
        if (secrets.Count == 0)
            throw new ArgumentException("A callback is signed with at least one secret.", nameof(secrets));

        // Invariant culture keeps the timestamp as plain ASCII digits, so the signed bytes match
        // the `webhook-timestamp` header whatever the server's locale.
        var signed = Encoding.UTF8.GetBytes(messageId + "." + timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        // The body is appended as raw bytes rather than re-encoded, so the signature covers
        // exactly the bytes that are sent.
        var buffer = new byte[signed.Length + body.Length];
        signed.CopyTo(buffer, 0);
        body.CopyTo(buffer.AsSpan(signed.Length));

        var parts = new List<string>(secrets.Count);
        foreach (var secret in secrets)
        {
            // One malformed secret fails the whole call, so no partial signature list is ever
            // returned.
            var key = KeyOf(secret) ?? throw new ArgumentException("Not a callback secret.", nameof(secrets));
            parts.Add("v1," + Convert.ToBase64String(HMACSHA256.HashData(key, buffer)));
            // Each key and the signed buffer are zeroed once used, keeping secret material out of
            // memory that has been dropped.
            CryptographicOperations.ZeroMemory(key);
        }
        CryptographicOperations.ZeroMemory(buffer);
        return string.Join(' ', parts);
    }

    // The signed headers for one message.
    public static IReadOnlyList<KeyValuePair<string, string>> Headers(
        IReadOnlyList<string> secrets, string messageId, DateTimeOffset now, ReadOnlySpan<byte> body)
    {
        // Whole seconds are signed and sent, so the header and the signature always carry the same
        // value.
        var timestamp = now.ToUnixTimeSeconds();
        return
        [
            new KeyValuePair<string, string>("webhook-id", messageId),
            new KeyValuePair<string, string>("webhook-timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("webhook-signature", Signature(secrets, messageId, timestamp, body))
        ];
    }

    // A short digest that identifies a secret without revealing it.
    public static string VersionOf(string secret) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).Substring(0, 8);

    public static byte[] Body(
        string status, DateTimeOffset timestamp, string requestId, string deliveryId, string triggerId,
        System.Text.Json.Nodes.JsonNode? result, string? errorCode)
    {
        var data = new System.Text.Json.Nodes.JsonObject { ["requestId"] = requestId, ["deliveryId"] = deliveryId, ["triggerId"] = triggerId, ["status"] = status };
        // Cloning lets the caller's node stay attached to its own parent; a JsonNode can belong to
        // only one parent.
        if (result != null) data["result"] = result.DeepClone();
        if (errorCode != null) data["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = errorCode };
        var envelope = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = TypeOf(status),
            ["timestamp"] = timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["data"] = data
        };
        return Encoding.UTF8.GetBytes(envelope.ToJsonString(Compact));
    }

    /// <summary>
    /// Only the five outcome names are accepted; any other status throws rather than sending an
    /// event of unknown type.
    /// </summary>
    public static string TypeOf(string status) => status switch
    {
        "succeeded" => "zensavex.run.completed",
        "failed"    => "zensavex.run.failed",
        "cancelled" => "zensavex.run.cancelled",
        "skipped"   => "zensavex.run.skipped",
        "rejected"  => "zensavex.run.rejected",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Not a delivery's outcome.")
    };

    // A secret is the prefix followed by the base64 of a key between 24 and 64 bytes long.
    public static bool IsSecret(string? secret) => KeyOf(secret) != null;

    // The key a callback secret signs with, or null for anything that is not one after all.
    private static byte[]? KeyOf(string? secret)
    {
        if (secret == null || !secret.StartsWith(SecretPrefix, StringComparison.Ordinal)) return null;
        try
        {
            // Input that is not valid base64 throws FormatException, which is caught below and
            // reported as null.
            var bytes = Convert.FromBase64String(secret[SecretPrefix.Length..]);
            var length = bytes.Length;
            // Keys shorter than 24 or longer than 64 bytes are refused, so secrets of arbitrary
            // length never get signed with.
            return length is >= 24 and <= 64 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }
}

using Zensavex.Application.Services;
using System.Globalization;
using System.Text.Json;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// Pure-parse seam for the OTLP logs ingest: turns one OTLP/JSON
/// <c>ExportLogsServiceRequest</c> body into the <c>claude_code.api_request</c>
/// events it carries, with NO IO, HTTP, locks, or shared state.
///
/// OTLP/JSON field names are camelCase (<c>resourceLogs</c>, <c>scopeLogs</c>,
/// <c>logRecords</c>, <c>attributes</c>, <c>intValue</c>,
/// <c>timeUnixNano</c>…). Int64 values may arrive as either a JSON number or a
/// decimal string (the OTLP/JSON spec encodes int64/fixed64 as strings, but
/// integer-valued JS numbers serialise unquoted), so both are accepted.
/// </summary>
internal static class OtlpLogsJsonParser
{
    /// <summary>The OTLP log-record body Claude stamps on a request event.</summary>
    internal const string EventBody = "claude_code.api_request";

    /// <summary><c>event.name</c> attribute value of the same event.</summary>
    internal const string EventName = "api_request";

    /// <summary>
    /// Zensavex-stamped attribute: the Claude process launch
    /// the event came from, so restart-overlap doubling can be detected.
    /// </summary>
    internal const string LaunchIdAttribute = "zensavex.launch_id";

    /// <summary>
    /// Parses an OTLP/JSON logs body, keeping only <c>claude_code.api_request</c>
    /// events. Each yields one <see cref="ClaudeApiRequestEvent"/> keyed on the
    /// original Claude <c>session.id</c>; events without one are counted in
    /// <paramref name="skipped"/> and dropped. Anything else in the batch is ignored.
    ///
    /// Throws a <see cref="JsonException"/> on malformed JSON so the caller can
    /// skip just that POST.
    /// </summary>
    public static List<ClaudeApiRequestEvent> Parse(
        ReadOnlyMemory<byte> body, string token, DateTime receivedUtc, out int skipped)
    {
        skipped = 0;
        var events = new List<ClaudeApiRequestEvent>();
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("OTLP logs body is not an object");
        // A body with no resourceLogs array is valid but empty, so it returns no events and no
        // skips.
        if (!root.TryGetProperty("resourceLogs", out var resourceLogs)
            || resourceLogs.ValueKind != JsonValueKind.Array)
            return events;

        foreach (var resourceLog in resourceLogs.EnumerateArray())
        {
            if (resourceLog.ValueKind != JsonValueKind.Object) continue;
            // The default JsonElement has an Undefined kind, which FindValue treats as "no
            // attributes". A missing resource therefore simply yields nulls.
            var resource = resourceLog.TryGetProperty("resource", out var res)
                && res.ValueKind == JsonValueKind.Object
                && res.TryGetProperty("attributes", out var resAttrs)
                    ? resAttrs
                    : default;
            if (!resourceLog.TryGetProperty("scopeLogs", out var scopeLogs)
                || scopeLogs.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var scopeLog in scopeLogs.EnumerateArray())
            {
                if (scopeLog.ValueKind != JsonValueKind.Object) continue;
                if (!scopeLog.TryGetProperty("logRecords", out var records)
                    || records.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var record in records.EnumerateArray())
                {
                    if (record.ValueKind != JsonValueKind.Object) continue;
                    var attributes = record.TryGetProperty("attributes", out var attrs)
                        ? attrs
                        : default;
                    if (!IsApiRequest(record, attributes)) continue;

                    var evt = ReadEvent(record, attributes, resource, token, receivedUtc);
                    // A null event means the record had no usable session id. It is counted as
                    // skipped rather than thrown, so one bad record never loses the rest of the
                    // batch.
                    if (evt is null) skipped++;
                    else events.Add(evt);
                }
            }
        }
        return events;
    }

    /// <summary>
    /// A record counts as an API request if either its body string or its event.name attribute
    /// matches.
    /// </summary>
    private static bool IsApiRequest(JsonElement record, JsonElement attributes)
    {
        if (record.TryGetProperty("body", out var body)
            && body.ValueKind == JsonValueKind.Object
            && body.TryGetProperty("stringValue", out var bodyStr)
            && bodyStr.ValueKind == JsonValueKind.String
            && bodyStr.ValueEquals(EventBody))
            return true;
        // This is the fallback when the body is not the known string; either marker alone is
        // enough to accept the record.
        return ReadString(attributes, "event.name") == EventName;
    }

    private static ClaudeApiRequestEvent? ReadEvent(
        JsonElement record, JsonElement attributes, JsonElement resource,
        string token, DateTime receivedUtc)
    {
        // Attribute wins over resource: per-event attributes are the finest
        // grain.
        string? Read(string key) => ReadString(attributes, key) ?? ReadString(resource, key);

        // Session id may come from the resource as well as the record, but a blank or whitespace
        // value is treated as missing.
        var sessionId = Read("session.id");
        if (string.IsNullOrWhiteSpace(sessionId))
            return null;

        return new ClaudeApiRequestEvent(
            SessionId: sessionId,
            LaunchId: Read(LaunchIdAttribute),
            Token: token,
            TimestampUtc: ReadTimestamp(record, attributes, receivedUtc),
            Model: ReadString(attributes, "model"),
            Tokens: new(
                ReadLong(attributes, "input_tokens") ?? 0,
                ReadLong(attributes, "output_tokens") ?? 0,
                ReadLong(attributes, "cache_creation_tokens") ?? 0,
                ReadLong(attributes, "cache_read_tokens") ?? 0),
            // cost_usd (double) takes precedence; cost_usd_micros (int μUSD)
            // is the fallback.
            CostUsd: ReadDouble(attributes, "cost_usd")
                ?? (ReadLong(attributes, "cost_usd_micros") is { } micros ? micros / 1e6 : (double?)null),
            QuerySource: ReadString(attributes, "query_source"),
            WorkflowRunId: ReadString(attributes, "workflow.run_id"),
            WorkflowName: ReadString(attributes, "workflow.name"),
            RequestId: ReadString(attributes, "request_id"),
            AgentId: ReadString(attributes, "agent_id"));
    }

    private static DateTime ReadTimestamp(
        JsonElement record, JsonElement attributes, DateTime receivedUtc)
    {
        DateTime? best = null;
        // OTLP time is in nanoseconds while a tick is 100 ns, so divide by 100; for example
        // 1,700,000,000,000,000,000 ns becomes 17,000,000,000,000,000 ticks after the Unix epoch.
        // A zero or negative value means the time is unset and falls through.
        if (record.TryGetProperty("timeUnixNano", out var t) && ParseLong(t) is { } nanos and > 0)
            best = DateTime.UnixEpoch.AddTicks(nanos / 100);
        if (best is null
            && ReadString(attributes, "event.timestamp") is { } stamp
            && DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
            best = parsed.UtcDateTime;

        // Reject only clearly-future timestamps; those and missing ones fall
        // back to the receive time.
        return best is { } t2 && t2 <= receivedUtc + MaxFutureSkew ? t2 : receivedUtc;
    }

    private static readonly TimeSpan MaxFutureSkew = TimeSpan.FromDays(1);

    /// <summary>The <c>value</c> object of the named <c>KeyValue</c>, or null.</summary>
    private static JsonElement? FindValue(JsonElement attributes, string key)
    {
        if (attributes.ValueKind != JsonValueKind.Array) return null;
        foreach (var kv in attributes.EnumerateArray())
        {
            if (kv.ValueKind != JsonValueKind.Object) continue;
            // The first matching key that carries an object value wins. A duplicate key with a
            // non-object value is passed over and the search continues.
            if (!kv.TryGetProperty("key", out var k)
                || k.ValueKind != JsonValueKind.String
                || !k.ValueEquals(key))
                continue;
            if (kv.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Object)
                return v;
        }
        return null;
    }

    private static string? ReadString(JsonElement attributes, string key)
        => FindValue(attributes, key) is { } value
            && value.TryGetProperty("stringValue", out var s)
            && s.ValueKind == JsonValueKind.String
            ? SafeString(s)
            : null;

    private static long? ReadLong(JsonElement attributes, string key)
    {
        if (FindValue(attributes, key) is not { } value) return null;
        // OTLP AnyValue.intValue is an int64, encoded as a JSON string in the
        // proto3 JSON mapping (and unquoted when written by JS).
        if (value.TryGetProperty("intValue", out var i))
            return ParseLong(i);
        if (value.TryGetProperty("doubleValue", out var dbl)
            && ParseDouble(dbl) is { } d && double.IsFinite(d))
            return (long)d;
        return null;
    }

    private static double? ReadDouble(JsonElement attributes, string key)
    {
        if (FindValue(attributes, key) is not { } value) return null;
        if (value.TryGetProperty("doubleValue", out var d))
            return ParseDouble(d) is { } parsed && double.IsFinite(parsed) ? parsed : null;
        // A whole number is accepted as a cost, so an intValue of 3 reads as 3.0 USD.
        if (value.TryGetProperty("intValue", out var i))
            return ParseLong(i) is { } l ? l : null;
        return null;
    }

    /// <summary>
    /// Both numeric JSON and decimal-string encodings are accepted. A value outside the long range
    /// yields null rather than throwing.
    /// </summary>
    private static long? ParseLong(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Number when el.TryGetInt64(out var n) => n,
        JsonValueKind.String when long.TryParse(
            SafeString(el), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    private static double? ParseDouble(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Number when el.TryGetDouble(out var d) => d,
        JsonValueKind.String when double.TryParse(
            SafeString(el), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    // GetString can throw InvalidOperationException on odd token kinds; the
    // ValueKind guards above make it near-total, but never risk the batch.
    private static string? SafeString(JsonElement el)
    {
        try { return el.GetString(); }
        catch (InvalidOperationException) { return null; }
    }
}

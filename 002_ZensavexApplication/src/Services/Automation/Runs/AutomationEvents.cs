using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Builds the canonical event shape: <see cref="FromIpc"/> is the one place
/// an IPC payload becomes an <see cref="AutomationEvent"/>, and its
/// caller-less <see cref="DefaultDedupeKey"/> derivation is what makes an
/// event exactly-once for file spools that carry no idempotency key.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item><description>
/// dedupeKey omitted → "cli:" + hex(sha256(type + "\n" + (connection ?? "")
/// + "\n" + (key ?? "") + "\n" + JSON of payload [+ "\n" + occurredAt UTC
/// ticks])) — two byte-identical spooled events execute once;
/// </description></item>
/// <item><description>
/// occurredAt omitted → receivedAt = the process's spool/receipt time.
/// </description></item>
/// </list>
/// </remarks>
public static class AutomationEvents
{
    /// <summary>
    /// The payload cap for one event payload: 1 MiB.
    /// </summary>
    public const int MaxPayloadBytes = 1 << 20;

    /// <summary>
    /// Maps <paramref name="p"/> — the decoded params of one automation.event
    /// frame, or of one inbox file — to the canonical <see
    /// cref="AutomationEvent"/>, applying the contract's defaults.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="p"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// The type is blank, or <paramref name="source"/> is blank.
    /// </exception>
    public static AutomationEvent FromIpc(
        IpcAutomationEventParams p,
        DateTimeOffset receivedAt,
        string source)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        if (string.IsNullOrWhiteSpace(p.Type))
        {
            throw new ArgumentException("An event needs a type.", nameof(p));
        }

        // An absent payload is the null value, never a programming error.
        var payload = string.IsNullOrWhiteSpace(p.PayloadJson)
            ? RunValue.Null
            : RunValue.ParseJson(p.PayloadJson);

        // Blank connection and key collapse to null here, so the dedupe hash and the event see the
        // same value for "" and whitespace.
        var connection = string.IsNullOrWhiteSpace(p.Connection) ? null : p.Connection;
        var key = string.IsNullOrWhiteSpace(p.Key) ? null : p.Key;

        // An explicit dedupe key wins; otherwise the content-derived key
        // makes even an id-less file spool a dedupable event.
        var dedupeKey = string.IsNullOrWhiteSpace(p.Dedupe)
            ? DefaultDedupeKey(p.Type, connection, key, payload, p.OccurredAt)
            : p.Dedupe;

        // ReceivedAt prefers the producer's occurredAt; receivedAt is used only when the envelope
        // carries none.
        return new AutomationEvent(
            Id: p.Type,
            Connection: connection,
            DedupeKey: dedupeKey,
            CorrelationKey: key,
            OccurredAt: p.OccurredAt ?? receivedAt,
            Payload: payload,
            Source: source);
    }

    /// <summary>
    /// The caller-less dedupe derivation, rendered "cli:" + lower-case hex of
    /// the SHA-256 digest of UTF-8 "<paramref name="type"/>
    /// \n<paramref name="connection"/>\n<paramref name="correlationKey"/>
    /// \n<paramref name="payload"/>", followed by "\n" and the UTC ticks of
    /// <paramref name="occurredAt"/> when one is given.
    /// </summary>
    public static string DefaultDedupeKey(
        string type,
        string? connection,
        string? correlationKey,
        RunValue payload,
        DateTimeOffset? occurredAt = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(payload);

        // Fields are joined with "\n" in a fixed order, so the same type, connection, key and
        // payload always hash to the same key.
        var parts = new List<string>
        {
            type,
            connection ?? string.Empty,
            correlationKey ?? string.Empty,
            payload.ToJson(),
        };

        // Without occurredAt, two identical events sent at different times share one key and run
        // once; with it, each distinct time runs.
        if (occurredAt.HasValue)
        {
            // UtcTicks with the invariant culture makes the same instant hash alike whatever its
            // offset or the machine locale.
            parts.Add(occurredAt.Value.UtcTicks.ToString(CultureInfo.InvariantCulture));
        }

        var composite = string.Join('\n', parts);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(composite));
        // For example, a 32-byte digest gives "cli:" plus 64 lower-case hex characters, 68 in all.
        return $"cli:{Convert.ToHexStringLower(digest)}";
    }
}

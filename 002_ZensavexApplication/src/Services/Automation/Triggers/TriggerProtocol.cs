using System.Buffers.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The hub's routes, its codes, and the bodies Zensavex sends it for claimed deliveries. Every body
/// Zensavex posts is built here, and the hub's answers are parsed here too.
/// </summary>
internal static class TriggerProtocol
{
    /// <summary>The hub route a claim is asked of.</summary>
    public const string ClaimPath = "me/deliveries/claim";

    /// <summary>The longest a long poll asks the hub to wait before it answers empty.</summary>
    public const int ClaimWaitSeconds = 25;

    /// <summary>The most deliveries Zensavex takes in one claim.</summary>
    public const int MaxCapacity = 10;

    /// <summary>The hub's codes for a lease Zensavex may no longer use.</summary>
    public const string LeaseLost = "lease_lost";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
    public const string Reassigned = "reassigned";
    public const string RunMismatch = "run_mismatch";
    public const string RunFinished = "run_finished";
    public const string StatusConflict = "status_conflict";

    /// <summary>There is no device key to write with.</summary>
    public const string NoDeviceKey = "no_device_key";

    /// <summary>A reply's window has closed.</summary>
    public const string WindowClosed = "window_closed";

    /// <summary>The part of the route one delivery's step lives at. The id shapes every URL a step uses.</summary>
    public static string StepPath(string deliveryId, string step)
    {
        // Checking the id before it enters the route keeps slashes and other path text out of the
        // URL.
        if (!ExternalTriggers.IsCanonicalUuid(deliveryId))
            throw new ArgumentException("A delivery id is a canonical lowercase UUID.", nameof(deliveryId));
        return $"me/deliveries/{deliveryId}/{step}";
    }

    /// <summary>A claim's body names the most Zensavex takes and how long the hub may keep the connection.</summary>
    public static string ClaimBody(int capacity)
    {
        JsonObject body = new()
        {
            ["wait"] = ClaimWaitSeconds,
            ["capacity"] = Math.Clamp(capacity, 1, MaxCapacity),
        };
        return body.ToJsonString();
    }

    /// <summary>A step's body when the token is the only content there is.</summary>
    public static string LeaseBody(string leaseToken)
    {
        return new JsonObject { ["leaseToken"] = leaseToken }.ToJsonString();
    }

    /// <summary>An accept's body, which hands the hub the run's ref.</summary>
    public static string AcceptBody(string leaseToken, string runRef)
    {
        return new JsonObject { ["leaseToken"] = leaseToken, ["runRef"] = runRef }.ToJsonString();
    }

    /// <summary>A reject's body; the reason is a code.</summary>
    public static string RejectBody(string leaseToken, string reason)
    {
        return new JsonObject { ["leaseToken"] = leaseToken, ["reason"] = reason }.ToJsonString();
    }

    /// <summary>A heartbeat's body, which names the run and its generation.</summary>
    public static string HeartbeatBody(string runRef, int generation)
    {
        return new JsonObject { ["runRef"] = runRef, ["generation"] = generation }.ToJsonString();
    }

    /// <summary>A side effect's preflight body, which names the run and the effect class.</summary>
    public static string PreflightBody(string runRef, int? generation, string effect)
    {
        JsonObject body = new()
        {
            ["ref"] = runRef,
        };
        // Generation is written only when present, so the hub sees no field at all rather than a
        // null.
        if (generation is { } value)
            body["generation"] = value;
        body["effect"] = effect;
        return body.ToJsonString();
    }

    /// <summary>A run-status report's body, which carries the run's ref, generation, line number, and outcome.</summary>
    public static string CallbackStatusBody(string reference, int? generation, int seq, string status)
    {
        JsonObject body = new()
        {
            ["ref"] = reference,
        };
        if (generation is { } value)
            body["generation"] = value;
        body["seq"] = seq;
        body["status"] = status;
        return body.ToJsonString();
    }

    /// <summary>The wire's word for a run-status report's outcome; null for any status without one.</summary>
    public static string? CallbackStatusName(TriggerCallbackStatus status)
    {
        return status switch
        {
            TriggerCallbackStatus.Pending => "pending",
            TriggerCallbackStatus.Delivered => "delivered",
            TriggerCallbackStatus.Failed => "failed",
            TriggerCallbackStatus.DestinationRejected => "destination_rejected",
            TriggerCallbackStatus.Suppressed => "suppressed",
            TriggerCallbackStatus.Unknown => "unknown",
            _ => null,
        };
    }

    /// <summary>The effect class's name on the wire.</summary>
    public static string EffectName(ExternalEffect effect)
    {
        return effect switch
        {
            ExternalEffect.Model => "model",
            ExternalEffect.Push => "push",
            ExternalEffect.PullRequest => "pr",
            ExternalEffect.Conversation => "conversation",
            ExternalEffect.Callback => "callback",
            _ => "action",
        };
    }

    /// <summary>An outcome report's body: how the run ended, under which generation, and why it failed.</summary>
    public static string OutcomeBody(string outcome, int generation, string? errorCode)
    {
        JsonObject body = new() { ["outcome"] = outcome, ["generation"] = generation };
        if (errorCode is not null)
            body["errorCode"] = errorCode;
        return body.ToJsonString();
    }

    /// <summary>A body that names the run, its generation, and its status.</summary>
    public static string RunStatusBody(string runRef, int generation, string status)
    {
        return new JsonObject { ["runRef"] = runRef, ["generation"] = generation, ["status"] = status }.ToJsonString();
    }

    /// <summary>A lease token names sixteen random bytes, so anything else never came from the hub.</summary>
    public static bool IsLeaseToken(string token)
    {
        // Twenty-two unpadded base64url characters carry 132 bits, and the decoded length must be
        // exactly sixteen bytes.
        return token is { Length: 22 } && Base64Url.IsValid(token.AsSpan(), out int length) && length == 16;
    }

    /// <summary>A rejection's reason is a short code that starts with a lowercase letter, then lowercase letters, digits, and underscores.</summary>
    public static bool IsReason(string reason)
    {
        // The first character must be a letter, so a reason can never begin with a digit or an
        // underscore.
        return reason is { Length: > 0 and <= 64 } && reason[0] is >= 'a' and <= 'z' && reason.All(
            static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    }

    /// <summary>Reads a claim's answer into the deliveries it names, counting the elements it could not use.</summary>
    /// <exception cref="JsonException">The body has no deliveries array.</exception>
    public static IReadOnlyList<ClaimedDelivery> ReadClaim(string body, out int refused)
    {
        refused = 0;
        using JsonDocument document = JsonDocument.Parse(body ?? "");
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("deliveries", out JsonElement deliveries)
            || deliveries.ValueKind != JsonValueKind.Array)
            throw new JsonException("Not a claim's answer.");

        List<ClaimedDelivery> ok = [];
        foreach (JsonElement item in deliveries.EnumerateArray())
        {
            ClaimedDelivery? delivery = ReadDelivery(item);
            if (delivery is not null)
                ok.Add(delivery);
            else
                refused++;
        }
        // Elements that fail validation are counted in refused rather than failing the whole
        // claim, so one bad delivery does not cost the others.
        return ok;
    }

    /// <summary>The rejection reference in a rejection's answer, when it is a string of a reference's length and alphabet.</summary>
    public static string? ReadRejectRef(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body ?? "");
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("rejectRef", out JsonElement reject)
                || reject.ValueKind != JsonValueKind.String)
                return null;
            string? value = reject.GetString();
            // A reference is one to 128 ASCII letters, digits, hyphens, dots, colons or
            // underscores; anything else is dropped as null.
            bool valid = value is { Length: > 0 and <= 128 } && value.All(
                static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');
            return valid ? value : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static ClaimedDelivery? ReadDelivery(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        string? deliveryId = Text(item, "deliveryId");
        string? triggerId = Text(item, "triggerId");
        string? envelope = Text(item, "envelope");
        string? lease = Text(item, "leaseToken");
        DateTimeOffset? leaseUntil = Time(item, "leaseUntil");
        DateTimeOffset? opExpiresAt = Time(item, "opExpiresAt");
        if (deliveryId is null || !ExternalTriggers.IsCanonicalUuid(deliveryId)
            || triggerId is null || !ExternalTriggers.IsCanonicalUuid(triggerId)
            || envelope is not { Length: > 0 and <= 512 * 1024 }
            || lease is not { } || !IsLeaseToken(lease)
            || leaseUntil is null || opExpiresAt is null
            || !item.TryGetProperty("generation", out JsonElement generation)
            || generation.ValueKind != JsonValueKind.Number
            || !generation.TryGetInt32(out int number) || number < 1)
            return null;
        return new ClaimedDelivery(deliveryId, triggerId, envelope, lease, leaseUntil.Value, number, opExpiresAt.Value);
    }

    private static string? Text(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static DateTimeOffset? Time(JsonElement item, string name)
    {
        string? text = Text(item, name);
        return text is not null
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset value)
            ? value
            : null;
    }
}

/// <summary>A reply's failure, as a code and its detail.</summary>
public sealed record TriggerReplyFailure(string Code, string Detail);

/// <summary>
/// One delivery's file under the account's own receipts folder, with an in-memory index of the
/// accepted deliveries per hub request id.
/// </summary>
public sealed class TriggerReceiptStore
{
    /// <summary>A read's cap, which is the cap the parser meets before it reads the file at all.</summary>
    public const long MaxReceiptBytes = 4L * 1024 * 1024;

    /// <summary>The dedupe index's key: a trigger and the hub's request id.</summary>
    private static string DedupeKey(string triggerId, string requestId) => triggerId + "\n" + requestId;

    /// <summary>Refused and compacted deliveries are remembered this long, then forgotten.</summary>
    public static readonly TimeSpan NotAcceptedLifetime = TimeSpan.FromDays(30);

    private readonly string _root;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();

    /// <summary>The accepted index per account: the hub's request id to the delivery Zensavex accepted.</summary>
    private readonly Dictionary<(string Issuer, string Account), Dictionary<string, string>> _accepted = [];

    public TriggerReceiptStore(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time, ILogger<TriggerReceiptStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Every receipt path is built under this folder, which is created private on the first
        // write.
        _root = Path.Combine(paths.Root, "receipts");
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    /// <summary>Where the receipt files live.</summary>
    public string Root => _root;

    /// <summary>One delivery's receipt, or null when there is none or it could not be read.</summary>
    public TriggerReceipt? Read(string issuer, string accountId, string deliveryId)
    {
        string path = TriggerFiles.DeliveryFile(_root, issuer, accountId, deliveryId);
        return ReadFile(path, issuer, accountId, deliveryId);
    }

    /// <summary>Every receipt an account keeps, in delivery-id order, setting unreadable ones aside.</summary>
    public IReadOnlyList<TriggerReceipt> List(string issuer, string accountId)
    {
        string folder = TriggerFiles.AccountFolder(_root, issuer, accountId);
        string[] files;
        try
        {
            files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The delivery receipts could not be listed");
            return [];
        }
        List<TriggerReceipt> result = [];
        // Ordinal ordering keeps the list stable across cultures; for lowercase UUID names it
        // matches delivery-id order.
        foreach (string candidate in files.Order(StringComparer.Ordinal))
        {
            string id = Path.GetFileNameWithoutExtension(candidate);
            // Files that are not named by a canonical delivery id, such as set-aside copies, are
            // skipped rather than read or moved.
            if (!ExternalTriggers.IsCanonicalUuid(id))
                continue;
            TriggerReceipt? receipt = ReadFile(candidate, issuer, accountId, id);
            if (receipt is not null)
                result.Add(receipt);
        }
        return result;
    }

    /// <summary>The accepted delivery for a hub request id, if Zensavex holds one. A trigger is named first.</summary>
    public string? FindAccepted(string issuer, string accountId, string triggerId, string requestId)
    {
        ArgumentNullException.ThrowIfNull(triggerId);
        ArgumentNullException.ThrowIfNull(requestId);
        using Lock.Scope _ = _gate.EnterScope();
        // The first lookup for an account scans every receipt file under the lock; later lookups
        // hit memory until ForgetIndex clears it.
        Dictionary<string, string> index = IndexOf(issuer, accountId);
        return index.GetValueOrDefault(DedupeKey(triggerId, requestId));
    }

    /// <summary>Forgets every account's in-memory index, so the next lookup reads the files again.</summary>
    public void ForgetIndex()
    {
        using Lock.Scope _ = _gate.EnterScope();
        _accepted.Clear();
    }

    /// <summary>Writes one receipt durably, then keeps the dedupe index in step.</summary>
    public void Write(TriggerReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Only schema 1 is written, matching the only schema ReadFile accepts back.
        if (receipt.Schema != 1)
            throw new ArgumentException("This build writes receipts of its own schema only.", nameof(receipt));
        string path = TriggerFiles.DeliveryFile(_root, receipt.Issuer, receipt.AccountId, receipt.DeliveryId);
        if (receipt.RunId is { } written && !RunIds.IsValidRunId(written))
            throw new ArgumentException("Not a run id.", nameof(receipt));
        if (!ExternalTriggers.IsCanonicalUuid(receipt.TriggerId))
            throw new ArgumentException("A trigger id is a canonical lowercase UUID.", nameof(receipt));
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, RunJson.File);
        using Lock.Scope _ = _gate.EnterScope();
        // The write and the index update share the lock, so a lookup never sees the file without
        // the matching index entry or the reverse.
        TriggerFiles.CreatePrivateDirectory(_root, Path.GetDirectoryName(path));
        DurableFile.Write(path, bytes, true, _fileSystem, DurableFilePermissions.Private);
        // An account whose index was never built is left alone here; the first lookup builds it
        // from the files, which already include this write.
        if (_accepted.TryGetValue((receipt.Issuer, receipt.AccountId), out Dictionary<string, string>? index))
            Index(index, receipt);
    }

    /// <summary>
    /// Drops an accepted receipt's envelope, its workflow text, and its reply plan's schemas, and
    /// marks the receipt compacted.
    /// </summary>
    public bool Compact(string issuer, string accountId, string deliveryId)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // Read runs inside the lock, and Write takes the same lock again on this thread, which
        // only works because the lock is reentrant.
        TriggerReceipt? receipt = Read(issuer, accountId, deliveryId);
        if (receipt is null || !receipt.IsAccepted || receipt.CompactedAt is not null)
            return false;
        DateTimeOffset now = _time.GetUtcNow();
        TriggerReceipt compacted = receipt with
        {
            Envelope = null,
            WorkflowText = null,
            Reply = receipt.Reply is null ? null : receipt.Reply with { OutputSchema = null, RequestSchema = null },
            CompactedAt = now,
            UpdatedAt = now,
        };
        // Write checks the schema and ids again, so a receipt read back with an invalid run id
        // would throw here rather than be compacted.
        Write(compacted);
        return true;
    }

    /// <summary>Removes refused and compacted deliveries past their lifetime, one account's at a time.</summary>
    public int PruneNotAccepted(string issuer, string accountId)
    {
        DateTimeOffset now = _time.GetUtcNow();
        int removed = 0;
        foreach (TriggerReceipt receipt in List(issuer, accountId))
        {
            if (Prune(receipt, now))
                removed++;
        }
        return removed;
    }

    /// <summary>Removes one receipt now when it is old enough.</summary>
    public bool PruneOne(string issuer, string accountId, string deliveryId)
    {
        TriggerReceipt? receipt = Read(issuer, accountId, deliveryId);
        return receipt is not null && Prune(receipt, _time.GetUtcNow());
    }

    private bool Prune(TriggerReceipt receipt, DateTimeOffset now)
    {
        // Refused receipts age from their last update and compacted ones from their compaction; an
        // accepted receipt that was never compacted has no start time, so it is never pruned here.
        DateTimeOffset? since = receipt.State == TriggerReceiptState.NotAccepted ? receipt.UpdatedAt : receipt.CompactedAt;
        // With a lifetime of thirty days, a receipt compacted on day 1 survives every prune until
        // day 31.
        if (since is not { } old || now - old < NotAcceptedLifetime)
            return false;
        try
        {
            using Lock.Scope _ = _gate.EnterScope();
            File.Delete(TriggerFiles.DeliveryFile(_root, receipt.Issuer, receipt.AccountId, receipt.DeliveryId));
            // The index entry is dropped only when it still points at this delivery, so pruning a
            // stale receipt never unhooks a newer accepted delivery for the same request.
            if (_accepted.TryGetValue((receipt.Issuer, receipt.AccountId), out Dictionary<string, string>? index)
                && receipt.RequestId is { } request
                && index.TryGetValue(DedupeKey(receipt.TriggerId, request), out string? owner)
                && string.Equals(owner, receipt.DeliveryId, StringComparison.Ordinal))
            {
                index.Remove(DedupeKey(receipt.TriggerId, request));
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed delete leaves the index untouched and counts as not removed, so a later
            // prune retries it.
            _logger.LogInformation(ex, "An old delivery record could not be removed");
            return false;
        }
    }

    private Dictionary<string, string> IndexOf(string issuer, string accountId)
    {
        if (_accepted.TryGetValue((issuer, accountId), out Dictionary<string, string>? index))
            return index;
        index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (TriggerReceipt receipt in List(issuer, accountId))
            Index(index, receipt);
        _accepted[(issuer, accountId)] = index;
        return index;
    }

    private static void Index(Dictionary<string, string> index, TriggerReceipt receipt)
    {
        if (receipt.RequestId is not { } request)
            return;
        string key = DedupeKey(receipt.TriggerId, request);
        // TryAdd keeps the first accepted delivery for a request id; a later accepted receipt with
        // the same trigger and request never replaces it.
        if (receipt.IsAccepted)
            index.TryAdd(key, receipt.DeliveryId);
        else if (index.TryGetValue(key, out string? owner) && string.Equals(owner, receipt.DeliveryId, StringComparison.Ordinal))
            index.Remove(key);
    }

    private TriggerReceipt? ReadFile(string path, string issuer, string accountId, string deliveryId)
    {
        byte[]? bytes;
        try
        {
            bytes = RunFiles.ReadAllBytes(path, MaxReceiptBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(ex, "A delivery receipt could not be read");
            return null;
        }
        // A null read means the file is absent; that is not corruption, so nothing is moved aside.
        if (bytes is null)
            return null;
        try
        {
            TriggerReceipt? receipt = JsonSerializer.Deserialize<TriggerReceipt>(bytes, RunJson.File);
            // A file whose issuer, account or delivery id differs from where it sits counts as
            // foreign and is moved aside, like an unparsable one.
            if (receipt is not null && receipt.Schema == 1
                && string.Equals(receipt.Issuer, issuer, StringComparison.Ordinal)
                && string.Equals(receipt.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(receipt.DeliveryId, deliveryId, StringComparison.Ordinal)
                && ExternalTriggers.IsCanonicalUuid(receipt.TriggerId)
                && (receipt.RunId is null || RunIds.IsValidRunId(receipt.RunId)))
                return receipt;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
        }
        // The tick suffix keeps each set-aside copy distinct, so a second bad file at the same
        // path does not collide with the first.
        string suffix = ".corrupt-" + _time.GetUtcNow().UtcTicks.ToString(CultureInfo.InvariantCulture);
        using (_gate.EnterScope())
            RunFiles.MoveAside(path, suffix);
        _logger.LogWarning("A delivery receipt is not one Zensavex wrote; it was set aside");
        return null;
    }
}

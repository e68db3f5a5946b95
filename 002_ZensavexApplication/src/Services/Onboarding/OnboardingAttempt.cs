/*
 * Converts an onboarding attempt to and from a JSON string, and rejects stored data that is
 * incomplete or contradictory. Parse reads the JSON into the nullable StoredAttempt shape, checks
 * it in FromStored, then builds the record. It then reads the optional "replaced" element
 * separately, so a bad replaced entry is dropped without losing the outer attempt. Serialize goes
 * the other way through ToStored. Both directions normalise timestamps with AsUtc, and only one
 * level of Replaced is carried.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// One harness launch attempt for a selected onboarding target. It records which target and harness
/// the agent was given: the harness command, Claude profile, slot, base branch and onboarding task,
/// together with the disposition reported for the attempt.
/// </summary>
public sealed record OnboardingAttempt(
    Guid Id,
    string TargetKind,
    Guid TargetId,
    string AgentKind,
    string Task,
    DateTime StartedAtUtc,
    string? SlotId = null,
    Guid? FolderSessionId = null,
    string? HarnessCommand = null,
    Guid? ClaudeProfileId = null,
    string? BaseBranch = null,
    DateTime? CreatedAtUtc = null,
    string? Disposition = null,
    string? Reason = null,
    bool LeftNeedsRecovery = false,
    DateTime? ConfirmedAtUtc = null,
    OnboardingAttempt? Replaced = null,
    Guid? StandaloneSessionId = null)
{
    /// <summary>
    /// Null properties are left out when writing, so unset optional fields are absent from the
    /// JSON. LeftNeedsRecovery is nulled when false, so it is written only when true.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Returns null for blank input, malformed JSON, or data that fails the checks in FromStored.
    /// It never throws for these cases.
    /// </summary>
    public static OnboardingAttempt? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        StoredAttempt? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredAttempt>(json, SerializerOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }

        var parsed = FromStored(stored);
        if (parsed is null)
            return null;

        // Replaced is filled only here, from the raw element. An invalid replaced value becomes
        // null while the outer attempt is still returned.
        var raw = parsed with
        {
            Replaced = stored?.Replaced is { } replaced ? ParseReplaced(replaced) : null,
        };
        return raw;
    }

    public string Serialize()
    {
        var stored = ToStored(this);
        // ToStored never sets Replaced, so the replaced attempt's own Replaced is not written. A
        // chain deeper than one level is cut to one.
        if (Replaced is not null)
            stored.Replaced = JsonSerializer.SerializeToElement(ToStored(Replaced), SerializerOptions);

        return JsonSerializer.Serialize(stored, SerializerOptions);
    }

    private static OnboardingAttempt? ParseReplaced(JsonElement element)
    {
        // A JSON null, array or scalar under "replaced" yields no replaced attempt instead of an
        // error.
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        try
        {
            // FromStored is applied directly, so any "replaced" inside this element is ignored.
            return FromStored(JsonSerializer.Deserialize<StoredAttempt>(element, SerializerOptions));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static OnboardingAttempt? FromStored(StoredAttempt? stored)
    {
        // Id, targetKind, targetId, agentKind and startedAtUtc are required; a missing one rejects
        // the whole record.
        if (stored?.Id is not { } id
            || stored.TargetKind is not { } targetKind
            || stored.TargetId is not { } targetId
            || stored.AgentKind is not { } agentKind
            || stored.StartedAtUtc is not { } startedAtUtc)
        {
            return null;
        }

        // The target id must be empty exactly when the kind is the "none" kind. For example, a
        // none kind with a non-empty target id fails, and so does a known non-none kind with
        // Guid.Empty. An empty id, a blank agent kind or a default start time also fails.
        var targetTrusted = id != Guid.Empty
            && OnboardingTargetKinds.IsKnown(targetKind)
            && OnboardingTargetKinds.IsNone(targetKind) == (targetId == Guid.Empty)
            && !string.IsNullOrWhiteSpace(agentKind)
            && startedAtUtc != default;
        if (!targetTrusted)
            return null;

        // A missing task becomes an empty string, and an absent or false leftNeedsRecovery becomes
        // false.
        return new OnboardingAttempt(
            id,
            targetKind,
            targetId,
            agentKind,
            stored.Task ?? "",
            AsUtc(startedAtUtc),
            stored.SlotId,
            stored.FolderSessionId,
            stored.HarnessCommand,
            stored.ClaudeProfileId,
            stored.BaseBranch,
            AsUtc(stored.CreatedAtUtc),
            stored.Disposition,
            stored.Reason,
            stored.LeftNeedsRecovery == true,
            AsUtc(stored.ConfirmedAtUtc),
            StandaloneSessionId: stored.StandaloneSessionId);
    }

    private static StoredAttempt ToStored(OnboardingAttempt attempt) => new()
    {
        Id = attempt.Id,
        TargetKind = attempt.TargetKind,
        TargetId = attempt.TargetId,
        AgentKind = attempt.AgentKind,
        Task = attempt.Task,
        StartedAtUtc = AsUtc(attempt.StartedAtUtc),
        SlotId = attempt.SlotId,
        FolderSessionId = attempt.FolderSessionId,
        HarnessCommand = attempt.HarnessCommand,
        ClaudeProfileId = attempt.ClaudeProfileId,
        BaseBranch = attempt.BaseBranch,
        CreatedAtUtc = AsUtc(attempt.CreatedAtUtc),
        Disposition = attempt.Disposition,
        Reason = attempt.Reason,
        LeftNeedsRecovery = attempt.LeftNeedsRecovery ? true : null,
        ConfirmedAtUtc = AsUtc(attempt.ConfirmedAtUtc),
        StandaloneSessionId = attempt.StandaloneSessionId,
    };

    /// <summary>
    /// Local times are converted to UTC. Unspecified times are only relabelled as UTC with no clock
    /// shift, so an unspecified 10:00 stays 10:00.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    private static DateTime? AsUtc(DateTime? value) =>
        value is { } nonNull ? AsUtc(nonNull) : null;

    /// <summary>
    /// Every property is nullable, so absent JSON fields can be told apart from default values.
    /// Replaced is held as a raw JsonElement so it can be validated on its own.
    /// </summary>
    private sealed class StoredAttempt
    {
        [JsonPropertyName("id")]
        public Guid? Id { get; set; }

        [JsonPropertyName("targetKind")]
        public string? TargetKind { get; set; }

        [JsonPropertyName("targetId")]
        public Guid? TargetId { get; set; }

        [JsonPropertyName("agentKind")]
        public string? AgentKind { get; set; }

        [JsonPropertyName("task")]
        public string? Task { get; set; }

        [JsonPropertyName("startedAtUtc")]
        public DateTime? StartedAtUtc { get; set; }

        [JsonPropertyName("slotId")]
        public string? SlotId { get; set; }

        [JsonPropertyName("folderSessionId")]
        public Guid? FolderSessionId { get; set; }

        [JsonPropertyName("harnessCommand")]
        public string? HarnessCommand { get; set; }

        [JsonPropertyName("claudeProfileId")]
        public Guid? ClaudeProfileId { get; set; }

        [JsonPropertyName("baseBranch")]
        public string? BaseBranch { get; set; }

        [JsonPropertyName("createdAtUtc")]
        public DateTime? CreatedAtUtc { get; set; }

        [JsonPropertyName("disposition")]
        public string? Disposition { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("leftNeedsRecovery")]
        public bool? LeftNeedsRecovery { get; set; }

        [JsonPropertyName("confirmedAtUtc")]
        public DateTime? ConfirmedAtUtc { get; set; }

        [JsonPropertyName("standaloneSessionId")]
        public Guid? StandaloneSessionId { get; set; }

        [JsonPropertyName("replaced")]
        public JsonElement? Replaced { get; set; }
    }
}

/// <summary>Counts of project-history files read and skipped.</summary>
public sealed record ProjectHistoryReadSummary(int FilesRead, int FilesSkipped);

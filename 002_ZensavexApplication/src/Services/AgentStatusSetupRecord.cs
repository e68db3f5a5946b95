/*
 * Stores the outcome of an agent status/usage setup step as compact JSON and rebuilds it on read.
 * Serialize writes a private all-nullable shape with lowercase state names, blank text turned to
 * null (and so omitted) and the timestamp in UTC. Parse reads the same shape, returns null for
 * empty, malformed or incomplete JSON, an unknown state name or a default timestamp, and applies
 * the same blank and UTC rules to what it accepts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services;

/// <summary>
/// The persisted result of an agent status/usage setup step.
/// </summary>
public sealed record AgentStatusSetupRecord(
    string Kind,
    AgentStatusSetupState State,
    string? Target,
    string? Reason,
    DateTime DecidedAtUtc)
{
    /// <summary>
    /// Null properties are left out on write, so a blank Target or Reason never appears in the
    /// stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Parses stored JSON, returning null for absent or malformed state.</summary>
    public static AgentStatusSetupRecord? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        StoredRecord? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredRecord>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // Type metadata can be unsupported for shapes we do not expect;
            // absence is the safe answer.
            return null;
        }

        // Each required member must be present; the `is not { } x` patterns both test for null and
        // bind the value.
        if (stored is null
            || stored.Kind is not { } kind
            || stored.State is not { } stateName
            || stored.DecidedAtUtc is not { } decidedAt)
        {
            return null;
        }

        var state = StateFromName(stateName);
        // A state name outside the four known names, or a DateTime.MinValue timestamp, makes the
        // record unusable.
        if (string.IsNullOrWhiteSpace(kind) || state is null || decidedAt == default)
        {
            return null;
        }

        return new AgentStatusSetupRecord(
            kind,
            state.Value,
            Blank(stored.Target),
            Blank(stored.Reason),
            AsUtc(decidedAt));
    }

    public string Serialize()
    {
        var stored = new StoredRecord
        {
            Kind = Kind,
            State = NameOf(State),
            Target = Blank(Target),
            Reason = Blank(Reason),
            DecidedAtUtc = AsUtc(DecidedAtUtc)
        };
        return JsonSerializer.Serialize(stored, SerializerOptions);
    }

    /// <summary>
    /// Enum values outside the four named states, such as cast integers, throw here rather than
    /// writing a name that StateFromName would reject.
    /// </summary>
    private static string NameOf(AgentStatusSetupState state) => state switch
    {
        AgentStatusSetupState.Approved => "approved",
        AgentStatusSetupState.Installed => "installed",
        AgentStatusSetupState.Failed => "failed",
        AgentStatusSetupState.Ineligible => "ineligible",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Not a status setup state.")
    };

    private static AgentStatusSetupState? StateFromName(string name) => name switch
    {
        "approved" => AgentStatusSetupState.Approved,
        "installed" => AgentStatusSetupState.Installed,
        "failed" => AgentStatusSetupState.Failed,
        "ineligible" => AgentStatusSetupState.Ineligible,
        _ => null
    };

    /// <summary>
    /// Local times are converted, but Unspecified ones are only relabelled: 10:00 Unspecified
    /// becomes 10:00 UTC, not shifted by the machine's offset.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// Maps empty or whitespace-only text to null, so both read back as absent.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Every member is nullable, so a missing JSON member comes back as null and Parse can reject
    /// it instead of the deserializer failing.
    /// </summary>
    private sealed class StoredRecord
    {
        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }

        [JsonPropertyName("target")]
        public string? Target { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("decidedAtUtc")]
        public DateTime? DecidedAtUtc { get; set; }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services;

/// <summary>
/// One agent tool's health as the Doctor last measured it: records the CLI presence
/// check and - for an agent that installs a plugin - the plugin check.
/// A session open reads this instead of running the checks again.
/// </summary>
public sealed record AgentCheckRecord(
    string Kind,
    bool CliInstalled,
    string? CliVersion,
    bool? PluginInstalled,
    bool PluginOutdated,
    string? PluginVersion,
    DateTime CheckedAtUtc
)
{
    //Nullable presence flags on purpose.
    private sealed class StoredRecord
    {
        [JsonPropertyName("kind")]
        public string? Kind
        {
            get;
            set;
        }

        [JsonPropertyName("cliInstalled")]
        public bool? CliInstalled
        {
            get;
            set;
        }

        [JsonPropertyName("cliVersion")]
        public string? CliVersion
        {
            get;
            set;
        }

        [JsonPropertyName("pluginInstalled")]
        public bool? PluginInstalled
        {
            get;
            set;
        }

        [JsonPropertyName("pluginOutdated")]
        public bool? PluginOutdated
        {
            get;
            set;
        }

        [JsonPropertyName("pluginVersion")]
        public string? PluginVersion
        {
            get;
            set;
        }

        [JsonPropertyName("checkedAtUtc")]
        public DateTime? CheckedAtUtc
        {
            get;
            set;
        }
    }

    public const string Claude = "claude";
    public const string Codex = "codex";
    public const string OpenCode = "opencode";
    public const string Antigravity = "antigravity";

    /// <summary>The kinds this build records. Agents added later are unknown on
    /// purpose - an old build never had opinions about them.</summary>
    public static IReadOnlyList<string> Kinds { get; } =
        [Claude, Codex, OpenCode, Antigravity];

    /// <summary>
    /// Reads one stored value. Null when it is unusable - an absent value, a
    /// different kind, a missing field, or a record that does not decode.
    /// </summary>
    public static AgentCheckRecord? Parse(string kind, string? json)
    {
        // An absent or blank value is treated like a record that never existed, so the caller runs
        // the checks again.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        StoredRecord? stored;
        try
        {
            // A JSON null literal deserialises to a null StoredRecord; the null checks below then
            // reject it.
            stored = JsonSerializer.Deserialize<StoredRecord>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }

        string? storedKind = stored?.Kind;
        bool? cliInstalled = stored?.CliInstalled;
        var checkedAtUtc = stored?.CheckedAtUtc;
        // Kind, CLI presence and check time are required; the other fields fall back to null or
        // false when they are missing.
        if (
            storedKind is null
            || cliInstalled is not { } installed
            || checkedAtUtc is not { } checkedAt
            || !string.Equals(storedKind, kind, StringComparison.Ordinal)
            || checkedAt == default
        )
        {
            return null;
        }

        return new AgentCheckRecord(
            storedKind,
            installed,
            Blank(stored?.CliVersion),
            stored?.PluginInstalled,
            stored?.PluginOutdated ?? false,
            Blank(stored?.PluginVersion),
            AsUtc(checkedAt)
        );
    }

    /// <summary>Serialises the record. The writer and <see cref="Parse"/> always
    /// agree on the format.</summary>
    public string Serialize()
    {
        // Normalising first lets a record written here read back equal to itself, since Parse
        // applies the same Blank and AsUtc steps.
        var normalized = Normalized();
        var stored = new StoredRecord
        {
            Kind = normalized.Kind,
            CliInstalled = normalized.CliInstalled,
            CliVersion = normalized.CliVersion,
            PluginInstalled = normalized.PluginInstalled,
            PluginOutdated = normalized.PluginOutdated,
            PluginVersion = normalized.PluginVersion,
            CheckedAtUtc = normalized.CheckedAtUtc,
        };
        // WhenWritingNull leaves absent versions and the plugin flag out, so Parse sees them as
        // missing, not as empty strings.
        return JsonSerializer.Serialize(stored, SerializerOptions);
    }

    /// <summary>
    /// Whether this fresh observation should replace <paramref name="stored"/>:
    /// whenever any recorded field other than the check time differs. Otherwise
    /// once per local day, so a session open does not rewrite the store each time.
    /// </summary>
    /// <param name="localZone">The zone whose day boundary decides; null is the local zone.</param>
    public bool ShouldReplace(AgentCheckRecord? stored, TimeZoneInfo? localZone = null)
    {
        // With nothing usable stored, the fresh observation is always written.
        if (stored is null)
        {
            return true;
        }

        var fresh = Normalized();
        var old = stored.Normalized();

        // Copying the old time into the fresh record means the record equality below compares
        // every field except CheckedAtUtc.
        if (fresh with { CheckedAtUtc = old.CheckedAtUtc } != old)
        {
            return true;
        }

        var zone = localZone ?? TimeZoneInfo.Local;
        // Example: 23:50 and 00:10 local time on the next day give different days, so the record
        // is rewritten even though only a few minutes passed.
        return LocalDay(old.CheckedAtUtc, zone) != LocalDay(fresh.CheckedAtUtc, zone);
    }

    private AgentCheckRecord Normalized() =>
        this with
        {
            CliVersion = Blank(CliVersion),
            PluginVersion = Blank(PluginVersion),
            CheckedAtUtc = AsUtc(CheckedAtUtc),
        };

    private static DateOnly LocalDay(DateTime utc, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, zone));

    /// <summary>Normalises a check time to UTC so a record carries an unambiguous instant.</summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

    /// <summary>
    /// Whitespace-only versions become null so that " " and an absent version compare equal.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

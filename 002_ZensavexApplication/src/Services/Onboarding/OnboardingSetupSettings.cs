/*
 * Turns the stored onboarding setup settings, which are flat string key/value pairs, into a typed
 * snapshot. ReadAsync fetches every key in SnapshotKeys with one GetManyAsync call and passes the
 * resulting dictionary to FromValues. FromValues is lenient: a missing or unparsable entry becomes
 * false, an empty string or null, and it never throws for bad data. A setup target is stored as a
 * single string. FormatTarget writes it, and ParseTarget reads it back into a kind and id.
 */
namespace Zensavex.Application.Services.Onboarding;

public static class OnboardingSetupSettings
{
    public static IReadOnlyList<string> SetupKeys { get; } =
    [
        "onboarding.setup.eligible",
        "onboarding.setup.state",
        "onboarding.setup.step",
        "onboarding.setup.agent",
        "onboarding.setup.target",
        "onboarding.setup.task",
        "onboarding.setup.attempt",
        "onboarding.checklist.dismissed",
    ];

    /// <summary>
    /// Adds one declined-status key per agent kind to the setup keys, so a single batch read covers
    /// every key that FromValues looks up.
    /// </summary>
    public static IReadOnlyList<string> SnapshotKeys { get; } =
    [
        .. SetupKeys,
        .. AgentCheckRecord.Kinds.Select(SettingsKeys.AgentStatusDeclined),
    ];

    public static async Task<OnboardingSetupSnapshot> ReadAsync(
        ISettingsService settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return FromValues(await settings
            .GetManyAsync(SnapshotKeys, cancellationToken)
            .ConfigureAwait(false));
    }

    public static OnboardingSetupSnapshot FromValues(
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var target = ParseTarget(Read(values, "onboarding.setup.target"));
        // Uses an ordinal set so kinds match exactly; a kind is added only when its declined key
        // parses as true.
        var declined = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kind in AgentCheckRecord.Kinds)
        {
            if (ReadBool(values, SettingsKeys.AgentStatusDeclined(kind)))
            {
                declined.Add(kind);
            }
        }
        var agent = Read(values, "onboarding.setup.agent");
        // State and Step are trimmed and default to empty, a blank agent becomes null, and Task is
        // kept as stored, untrimmed, defaulting to empty.
        return new OnboardingSetupSnapshot(
            ReadBool(values, "onboarding.setup.eligible"),
            (Read(values, "onboarding.setup.state") ?? "").Trim(),
            (Read(values, "onboarding.setup.step") ?? "").Trim(),
            string.IsNullOrWhiteSpace(agent) ? null : agent.Trim(),
            target.Kind,
            target.Id,
            Read(values, "onboarding.setup.task") ?? "",
            OnboardingAttempt.Parse(Read(values, "onboarding.setup.attempt")),
            ReadBool(values, "onboarding.checklist.dismissed"),
            declined);
    }

    /// <summary>
    /// Throws for an unknown kind. "none" must come with Guid.Empty and is written alone as "none".
    /// Any other kind needs a non-empty id and is written as the kind, a colon and the hyphenated
    /// 36-character Guid, for example "folder:" followed by the id.
    /// </summary>
    public static string FormatTarget(string kind, Guid id)
    {
        if (!OnboardingTargetKinds.IsKnown(kind))
        {
            throw new ArgumentException($"'{kind}' is not a setup target kind.", nameof(kind));
        }
        if (OnboardingTargetKinds.IsNone(kind))
        {
            if (id != Guid.Empty)
            {
                throw new ArgumentException("\"No project\" has no id.", nameof(id));
            }
            return OnboardingTargetKinds.None;
        }
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A setup target needs an id.", nameof(id));
        }
        return kind + ":" + id.ToString("D");
    }

    /// <summary>
    /// Reverses FormatTarget but never throws. Blank or malformed input gives (null, null), and
    /// "none" gives (None, Guid.Empty). Guid.TryParse also accepts Guid formats other than the
    /// hyphenated one.
    /// </summary>
    public static (string? Kind, Guid? Id) ParseTarget(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (null, null);
        }
        var trimmed = raw.Trim();
        if (OnboardingTargetKinds.IsNone(trimmed))
        {
            return (OnboardingTargetKinds.None, Guid.Empty);
        }
        var colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        // A result of -1 means there is no colon, and 0 means the kind before the colon is empty;
        // both are rejected.
        if (colon <= 0)
        {
            return (null, null);
        }
        var kind = trimmed[..colon];
        // Rejects "none" with an id, so "none:" followed by a Guid gives (null, null), as do
        // unknown kinds and a Guid.Empty id.
        if (!OnboardingTargetKinds.IsKnown(kind)
            || OnboardingTargetKinds.IsNone(kind)
            || !Guid.TryParse(trimmed[(colon + 1)..], out var id)
            || id == Guid.Empty)
        {
            return (null, null);
        }
        return (kind, id);
    }

    private static string? Read(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var raw) ? raw : null;

    /// <summary>
    /// Treats a missing value, or one that bool.TryParse rejects after trimming, as false; "True"
    /// and "true" both count as true.
    /// </summary>
    private static bool ReadBool(IReadOnlyDictionary<string, string> values, string key) =>
        bool.TryParse(Read(values, key)?.Trim(), out var parsed) && parsed;
}

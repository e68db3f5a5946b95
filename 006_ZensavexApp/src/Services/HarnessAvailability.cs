using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// The set of AI harnesses the user has offered. The new-terminal menu and the
/// tab's harness bar both start from this rather than from every definition the
/// build ships.
///
/// Presence in <see cref="AiHarness.All"/> is a property of the build; this is a
/// property of the user. They are kept apart because a definition can be added
/// without asking anyone to turn it on, and turning one off must not stop the
/// workspace from naming it.
/// </summary>
public sealed record EnabledHarnesses(
    bool Claude,
    bool Codex,
    bool OpenCode,
    bool Custom,
    bool Antigravity = false)
{
    // Record equality would compare the off-by-default map by reference, so Equals and
    // GetHashCode compare its flags through SameFlags instead.
    private static readonly IReadOnlyDictionary<string, bool> NoFlags =
        new Dictionary<string, bool>(StringComparer.Ordinal);

    /// <summary>Every legacy harness offered, with an empty off-by-default map.</summary>
    public static EnabledHarnesses All { get; } = new(true, true, true, true, true);

    /// <summary>
    /// The off-by-default harnesses' own flags, by kind. Only those kinds appear;
    /// an absent kind counts as off, so a caller building a record by hand cannot make
    /// <see cref="IsEnabled"/> throw.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Catalog { get; init; } = NoFlags;

    /// <summary>
    /// A copy with <paramref name="kind"/> offered (or not). The one edit that works
    /// for every harness; an unknown kind returns this record unchanged.
    /// </summary>
    public EnabledHarnesses With(string kind, bool on)
    {
        // Catalog kinds go to the map before the switch, so a catalog kind never touches the five
        // legacy fields.
        if (AiHarness.IsCatalogKind(kind))
        {
            // A fresh map copies the current flags and sets this one, leaving the source record's
            // map as it was.
            var catalog = new Dictionary<string, bool>(Catalog, StringComparer.Ordinal) { [kind] = on };
            return this with { Catalog = catalog };
        }

        return kind switch
        {
            "claude"      => this with { Claude = on },
            "codex"       => this with { Codex = on },
            "opencode"    => this with { OpenCode = on },
            "antigravity" => this with { Antigravity = on },
            "custom"      => this with { Custom = on },
            _             => this,
        };
    }

    /// <summary>
    /// Replaces the synthesised record equality. Catalog maps compare by value with absent meaning
    /// off, so an empty map equals {x: false}.
    /// </summary>
    public bool Equals(EnabledHarnesses? other)
    {
        return other is not null &&
               Claude == other.Claude &&
               Codex == other.Codex &&
               OpenCode == other.OpenCode &&
               Custom == other.Custom &&
               Antigravity == other.Antigravity &&
               SameFlags(Catalog, other.Catalog, false);
    }

    /// <summary>
    /// Counting only true flags keeps the hash in step with Equals. An absent entry and a false one
    /// both add nothing, so {} and {x: false} hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        // Count can collide for unequal maps; Equals decides, equal hashes are all this
        // has to promise.
        return HashCode.Combine(
            Claude,
            Codex,
            OpenCode,
            Custom,
            Antigravity,
            Catalog.Count(static f => f.Value));
    }

    /// <summary>
    /// Whether two maps name the same values, an absent key counting as
    /// <paramref name="missing"/> on both sides — so two freshly-built empty maps are equal.
    /// </summary>
    internal static bool SameFlags<T>(IReadOnlyDictionary<string, T> a, IReadOnlyDictionary<string, T> b, T missing)
    {
        var comparer = EqualityComparer<T>.Default;
        // Walking the union catches keys held by one side only. With missing false, {x: true}
        // against {} compares true with false and fails.
        foreach (var k in a.Keys.Union(b.Keys, StringComparer.Ordinal))
        {
            var x = a.TryGetValue(k, out var av) ? av : missing;
            var y = b.TryGetValue(k, out var bv) ? bv : missing;
            if (!comparer.Equals(x, y))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when at least one harness is left. The settings dialog refuses to save
    /// an empty set rather than silently defaulting one back on at the next load.
    /// </summary>
    public bool Any => Claude || Codex || OpenCode || Custom || Antigravity || Catalog.Values.Any(on => on);

    /// <summary>
    /// Whether a harness kind is offered. A catalog kind reads its own flag (absent means
    /// off); any other kind is resolved through <see cref="AiHarness.ForKind"/>.
    /// </summary>
    public bool IsEnabled(string kind)
    {
        if (AiHarness.IsCatalogKind(kind))
        {
            // A kind absent from the map reads as off and never throws.
            return Catalog.TryGetValue(kind, out var on) && on;
        }

        // Non-catalog kinds are normalised through ForKind first. Any resolved kind other than the
        // four named below reads the Claude flag.
        var resolved = AiHarness.ForKind(kind).Kind;
        return resolved switch
        {
            "codex"       => Codex,
            "opencode"    => OpenCode,
            "antigravity" => Antigravity,
            "custom"      => Custom,
            _             => Claude,
        };
    }

    /// <summary>
    /// Keeps only the offered options. Never returns an empty list: a context with
    /// nothing offered still gets a menu rather than an empty dropdown.
    /// </summary>
    public IReadOnlyList<AiHarnessOption> Filter(IReadOnlyList<AiHarnessOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var kept = options.Where(o => IsEnabled(o.Kind)).ToList();
        // With nothing offered, the full list comes back unchanged. For example, [claude, codex]
        // with both off returns both.
        return kept.Count > 0 ? kept : options;
    }

    /// <summary>
    /// Resolves a remembered harness against the offer: itself if still offered,
    /// otherwise the first offered harness in canonical order, otherwise
    /// <paramref name="remembered"/>. An all-off run keeps the remembered kind
    /// rather than inventing a harness the user switched off.
    /// </summary>
    public string ResolveKind(string remembered)
    {
        // An offered remembered kind is kept as is, even when harnesses earlier in canonical order
        // are also offered.
        if (IsEnabled(remembered))
        {
            return remembered;
        }

        // Order follows AiHarness.All, so the earliest offered entry there wins.
        foreach (var option in AiHarness.All)
        {
            if (IsEnabled(option.Kind))
            {
                return option.Kind;
            }
        }

        return remembered;
    }
}

/// <summary>
/// Which harnesses' commands are on the user's PATH, per kind.
///
/// <see cref="AgentInstallState.Unknown"/> is a failure to ASK — the login-shell
/// fallback gave no answer — and is kept apart from
/// <see cref="AgentInstallState.Missing"/>, a definite absence.
/// <see cref="AgentInstallState.NotWindows"/> marks a command the fast probe missed on
/// Windows, where no login shell is asked.
/// </summary>
public sealed record InstalledHarnesses(
    AgentInstallState Claude,
    AgentInstallState Codex,
    AgentInstallState OpenCode,
    AgentInstallState Antigravity = AgentInstallState.Unknown)
{
    /// <summary>
    /// One shared empty map is the default for every record that never sets Catalog. StateOf reads
    /// any kind absent from it as Unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AgentInstallState> NoStates =
        new Dictionary<string, AgentInstallState>(StringComparer.Ordinal);

    /// <summary>No presence established yet — nothing hides, nothing refuses.</summary>
    public static InstalledHarnesses Unknown { get; } = new(
        AgentInstallState.Unknown,
        AgentInstallState.Unknown,
        AgentInstallState.Unknown,
        AgentInstallState.Unknown);

    /// <summary>
    /// The off-by-default harnesses' presence, by kind — absent for a kind the probe
    /// did not look for, and that counts as <see cref="AgentInstallState.Unknown"/>.
    /// </summary>
    public IReadOnlyDictionary<string, AgentInstallState> Catalog { get; init; } = NoStates;

    // Record equality would compare the off-by-default map by reference, so Equals and
    // GetHashCode compare its states through SameFlags instead.

    /// <summary>Equal when every legacy state matches and the maps agree, an absent kind counting as unknown.</summary>
    public bool Equals(InstalledHarnesses? other)
    {
        // Absent and Unknown are treated as equal here, which is why GetHashCode counts only
        // non-Unknown entries.
        return other is not null
            && Claude == other.Claude
            && Codex == other.Codex
            && OpenCode == other.OpenCode
            && Antigravity == other.Antigravity
            && EnabledHarnesses.SameFlags(Catalog, other.Catalog, AgentInstallState.Unknown);
    }

    /// <summary>Hashes the legacy states and the number of known catalog states.</summary>
    public override int GetHashCode() => HashCode.Combine(
        Claude,
        Codex,
        OpenCode,
        Antigravity,
        Catalog.Count(static s => s.Value != AgentInstallState.Unknown));

    /// <summary>Presence per kind — legacy field for defaults, map entry for a catalog harness.</summary>
    public AgentInstallState StateOf(string kind) => kind switch
    {
        "claude"      => Claude,
        "codex"       => Codex,
        "opencode"    => OpenCode,
        "antigravity" => Antigravity,
        _             => kind is not null && Catalog.TryGetValue(kind, out var s) ? s : AgentInstallState.Unknown,
    };

    /// <summary>
    /// Whether the state is <c>Missing</c> or <c>NotWindows</c>. Callers that need to tell
    /// the two apart match <see cref="StateOf"/> directly.
    /// </summary>
    public bool IsMissing(string kind) => StateOf(kind) is AgentInstallState.Missing or AgentInstallState.NotWindows;

    /// <summary>
    /// Whether the probe is certain the command is not installed, as opposed to
    /// merely unsure (<c>Unknown</c>) or skipped on Windows.
    /// </summary>
    public bool IsCertainlyMissing(string kind) => StateOf(kind) == AgentInstallState.Missing;
}

/// <summary>
/// Loads the user's harness offer from preferences.
/// </summary>
public static class HarnessAvailability
{
    /// <summary>
    /// The keys, so the settings dialog and this reader cannot disagree. Legacy harness
    /// flags first, then the harness kind and agent command, then one flag per catalog
    /// harness, derived from <see cref="AiHarness.CatalogOptions"/>.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        SettingsKeys.TerminalHarnessEnabled("claude"),
        SettingsKeys.TerminalHarnessEnabled("codex"),
        SettingsKeys.TerminalHarnessEnabled("opencode"),
        SettingsKeys.TerminalHarnessEnabled("antigravity"),
        SettingsKeys.TerminalHarnessEnabled("custom"),
        "terminal.harnessKind",
        "terminal.agentCommand",
        .. AiHarness.CatalogOptions.Select(static o => SettingsKeys.TerminalHarnessEnabled(o.Kind)),
    ];

    /// <summary>
    /// Reads the flags with no presence information: catalog harnesses and Antigravity
    /// default off, Claude, Codex and OpenCode default on, and Custom defaults on only
    /// when a custom kind or command was stored.
    /// </summary>
    public static Task<EnabledHarnesses> LoadAsync(
        ISettingsService settings,
        CancellationToken cancellationToken = default) => LoadAsync(settings, InstalledHarnesses.Unknown, cancellationToken);

    /// <summary>
    /// Like <see cref="LoadAsync(ISettingsService,CancellationToken)"/>, except catalog
    /// harnesses and Antigravity with no explicit flag default to offered when the probe
    /// found them. Explicit toggles still win.
    /// </summary>
    public static async Task<EnabledHarnesses> LoadAsync(
        ISettingsService settings,
        InstalledHarnesses installed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(installed);

        // Every catalog option gets an entry, so the returned map always names all catalog kinds,
        // on or off.
        var catalog = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var option in AiHarness.CatalogOptions)
        {
            catalog[option.Kind] = await settings.GetBoolAsync(
                    SettingsKeys.TerminalHarnessEnabled(option.Kind),
                    CatalogUnsetDefault(installed, option.Kind),
                cancellationToken);
        }

        // Claude, Codex and OpenCode are offered unless explicitly switched off.
        var claude = await settings.GetBoolAsync(SettingsKeys.TerminalHarnessEnabled("claude"), true, cancellationToken);
        var codex = await settings.GetBoolAsync(SettingsKeys.TerminalHarnessEnabled("codex"), true, cancellationToken);
        var openCode = await settings.GetBoolAsync(SettingsKeys.TerminalHarnessEnabled("opencode"), true, cancellationToken);

        // The custom default is computed, with two more reads, even when a custom flag is stored;
        // the stored flag still wins.
        var anyEnabled = await settings.GetBoolAsync(
                SettingsKeys.TerminalHarnessEnabled("custom"),
                await CustomWasEverEnabled(settings, cancellationToken),
                cancellationToken);

        // Antigravity follows the same presence rule as catalog harnesses: unset means offered
        // only if the probe reported Installed.
        var antigravity = await settings.GetBoolAsync(
                SettingsKeys.TerminalHarnessEnabled("antigravity"),
                AntigravityUnsetDefault(installed),
                cancellationToken);

        return new EnabledHarnesses(claude, codex, openCode, anyEnabled, antigravity)
        {
            Catalog = catalog,
        };
    }

    /// <summary>
    /// The unset default for the custom harness: true when the stored kind is
    /// <c>custom</c>, or when an agent command other than <c>claude</c> is stored.
    /// </summary>
    private static async Task<bool> CustomWasEverEnabled(
        ISettingsService settings,
        CancellationToken cancellationToken)
    {
        var kind = await settings.GetAsync("terminal.harnessKind", cancellationToken);
        if (string.Equals(kind, "custom", StringComparison.Ordinal))
        {
            return true;
        }

        var command = await settings.GetAsync("terminal.agentCommand", cancellationToken);
        // The comparison is trimmed and ordinal. " claude " counts as claude and leaves custom
        // off, while "Claude" or "claude --resume" turn the default on. A stored empty string also
        // turns it on.
        return command is not null && !string.Equals(command.Trim(), "claude", StringComparison.Ordinal);
    }

    /// <summary>
    /// The same reading as <see cref="LoadAsync(ISettingsService,CancellationToken)"/>,
    /// over a snapshot of stored values rather than a settings store.
    /// </summary>
    public static EnabledHarnesses FromValues(
        IReadOnlyDictionary<string, string> values) => FromValues(values, InstalledHarnesses.Unknown);

    /// <summary>
    /// <see cref="FromValues(IReadOnlyDictionary{string,string})"/> with presence-aware
    /// catalog defaults — see <see cref="LoadAsync(ISettingsService,InstalledHarnesses,CancellationToken)"/>.
    /// </summary>
    public static EnabledHarnesses FromValues(
        IReadOnlyDictionary<string, string> values,
        InstalledHarnesses installed)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(installed);

        // This must match CustomWasEverEnabled so a snapshot and the live store give the same
        // default.
        var customUnset =
            string.Equals(values.GetValueOrDefault("terminal.harnessKind"), "custom", StringComparison.Ordinal) ||
            (values.GetValueOrDefault("terminal.agentCommand") is { } command &&
             !string.Equals(command.Trim(), "claude", StringComparison.Ordinal));

        bool Flag(string kind, bool unsetDefault)
        {
            var key = SettingsKeys.TerminalHarnessEnabled(kind);
            // bool.TryParse ignores case and surrounding whitespace. An absent key, or a value
            // like "1" or "yes", falls back to the default.
            return bool.TryParse(values.GetValueOrDefault(key), out var flag) ? flag : unsetDefault;
        }

        var catalog = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var option in AiHarness.CatalogOptions)
        {
            catalog[option.Kind] = Flag(option.Kind, CatalogUnsetDefault(installed, option.Kind));
        }

        return new EnabledHarnesses(
            Claude: Flag("claude", true),
            Codex: Flag("codex", true),
            OpenCode: Flag("opencode", true),
            Custom: Flag("custom", customUnset),
            Antigravity: Flag("antigravity", AntigravityUnsetDefault(installed)))
        {
            Catalog = catalog,
        };
    }

    /// <summary>
    /// Unset-default for <c>antigravity</c>: <see langword="true"/> only when the probe
    /// actually saw the <c>agy</c> binary.
    /// </summary>
    public static bool AntigravityUnsetDefault(InstalledHarnesses installed) =>
        installed.StateOf("antigravity") == AgentInstallState.Installed;

    /// <summary>
    /// Unset-default for catalog harnesses: offered only when their executable was found.
    /// </summary>
    public static bool CatalogUnsetDefault(InstalledHarnesses installed, string kind) =>
        installed.StateOf(kind) == AgentInstallState.Installed;

    /// <summary>
    /// A probe over the host: which harnesses' commands are on the user's PATH, per
    /// <paramref name="locate"/>.
    ///
    /// On a miss from the fast probe, <paramref name="loginShellFinds"/> makes the
    /// definite answer, covering the case where the GUI's PATH lacks the install dir but
    /// the user's shell has it. With no answer from it, the state is
    /// <c>NotWindows</c> on Windows and <c>Unknown</c> elsewhere.
    /// </summary>
    public static InstalledHarnesses ProbeInstalled(
        Func<string, string?> locate,
        Func<string, bool?>? loginShellFinds,
        bool isWindows)
    {
        // loginShellFinds may be null, which makes every fast-probe miss count as no answer.
        ArgumentNullException.ThrowIfNull(locate);

        AgentInstallState Probe(string name)
        {
            if (locate(name) is not null)
            {
                return AgentInstallState.Installed;
            }

            var verdict = loginShellFinds?.Invoke(name);
            // A miss with no shell answer gives NotWindows on Windows and Unknown elsewhere. A
            // shell answer of false gives Missing on any platform, and true gives Installed.
            return verdict is null
                ? isWindows ? AgentInstallState.NotWindows : AgentInstallState.Unknown
                : verdict.Value ? AgentInstallState.Installed : AgentInstallState.Missing;
        }

        var catalog = new Dictionary<string, AgentInstallState>(StringComparer.Ordinal);
        foreach (var option in AiHarness.CatalogOptions)
        {
            // Catalog harnesses are probed by their base command, not their kind.
            catalog[option.Kind] = Probe(option.BaseCommand);
        }

        // Antigravity is looked up by its agy command, not by its kind name; the other three are
        // looked up by their kind.
        return new InstalledHarnesses(Probe("claude"), Probe("codex"), Probe("opencode"), Probe("agy"))
        {
            Catalog = catalog,
        };
    }
}

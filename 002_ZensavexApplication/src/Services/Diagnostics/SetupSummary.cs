using System.Globalization;
using System.Text.Json.Nodes;

using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// The privacy-reviewed aggregate that replaces the full settings dump inside a diagnostics
/// bundle. Every value is an enum, a boolean flag, a count bucket, or a fixed label: a free-form
/// string that did not match its own strict pattern is reported as <c>"custom"</c> rather than
/// quoted, because there is no complete list of secret or personal shapes for a free-form field.
///
/// Split out of <c>ReadSetup</c> so the reduction is unit-testable without a database and is the
/// one place any setting that could carry a path, credential or freeform command is inspected.
/// <c>ReadSetup</c> reads the rows; everything here is pure.
/// </summary>
internal static partial class SetupSummary
{
    /// <summary>
    /// Schema version for the <c>setup</c> object. Bumped on a breaking change so a reviewer
    /// comparing two bundles knows what they are looking at. The shape is defined where it is
    /// reduced (<see cref="Build"/>), not by a second copy in the GUI.
    /// </summary>
    public const int Schema = 1;

    /// <summary>Boolean settings, read via <see cref="bool.TryParse(string?, out bool)"/>.</summary>
    private static readonly string[] BoolSettings =
    [
        "notifications.inboxSoundOn",
        "notifications.inboxDesktopOn",
        "notifications.inboxBadgeOn",
        "health.enabled",
        "health.notifyOn",
        "experimental.coauthors",
        "experimental.automation",
        "ui.workspacePropsVisible",
        "claudeCode.telemetryEnabled",
        "onboarding.tipsOff",
        "terminal.ultracode",
        "terminal.claudeCloud",
        "workspace.updateBaseBranchOnCreate",
        "workspace.leftoverCleanupEnabled",
        "claude.profiles.isolationVerified",
        "diagnostics.offerCrashReports",
        SettingsKeys.TerminalHarnessEnabled("claude"),
        SettingsKeys.TerminalHarnessEnabled("codex"),
        SettingsKeys.TerminalHarnessEnabled("opencode"),
        SettingsKeys.TerminalHarnessEnabled("custom"),
    ];

    /// <summary>
    /// Enumerated settings. A value matching its pattern is reported verbatim; anything else is
    /// reported as <c>"custom"</c>. Kept separate from the model ids below because a model id
    /// (opus, fable, sonnet, haiku, gpt, o3) is recognisable on its own, whereas an agent name and
    /// a sandbox/approval/channel value are each personal (a custom agent is a file under
    /// <c>~/.config/opencode/agent/</c>) unless they equal a value Zensavex itself ships.
    /// </summary>
    private static readonly string[] ChoiceSettings =
    [
        "update.channel",
        "editor.kind",
        "terminal.harnessKind",
        "terminal.effort",
        "terminal.permissionMode",
        "terminal.codex.effort",
        "terminal.codex.sandbox",
        "terminal.codex.approval",
        "terminal.codex.mode",
    ];

    /// <summary>Numeric settings, each bucketed before it leaves the process.</summary>
    private static readonly string[] NumberSettings =
    [
        "health.workMinutes",
        "health.breakMinutes",
        "workspace.leftoverCleanupDays",
        "folderSessions.warnFileCount",
        "folderSessions.warnTotalMegabytes",
    ];

    /// <summary>
    /// Model and agent ids, which are not enumerable: every provider's catalogue is open-ended
    /// and self-hosted OpenCode defines its own agents, so the summary decides per value. Each
    /// value goes through <see cref="IsPublicModelOrAgent"/> and is reported as <c>"custom"</c>
    /// unless it is itself a model id or a built-in agent. An empty value means "the harness
    /// default" and is reported as such rather than as anything that could be the user's own.
    /// </summary>
    private static readonly string[] ModelSettings =
    [
        "terminal.model",
        "terminal.codex.model",
        "terminal.opencode.model",
        "terminal.opencode.agent",
    ];

    /// <summary>
    /// Reduces a settings dictionary to the fixed set of keys the summary reports, applying the
    /// per-class rule above. Nothing else is read: an unrecognised key is dropped here rather than
    /// echoed, so a key Zensavex learns about later arrives unreported until it is deliberately
    /// listed.
    /// </summary>
    public static JsonObject Build(
        SetupCounts counts,
        IReadOnlyDictionary<string, string> settings,
        int claudeProfiles,
        CliInstallStatus? cli)
    {
        JsonObject values = new();

        foreach (string key in BoolSettings)
        {
            // A value that is not exactly "true" or "false" after trimming, in any letter case,
            // leaves the key out rather than guessing a flag, so a reader can tell "unset or
            // unreadable" from "false".
            if (settings.TryGetValue(key, out string? raw) && bool.TryParse(raw.Trim(), out bool flag))
            {
                values[key] = flag;
            }
        }

        foreach (string key in ChoiceSettings)
        {
            if (settings.TryGetValue(key, out string? raw))
            {
                values[key] = Choice(raw);
            }
        }

        foreach (string key in NumberSettings)
        {
            if (settings.TryGetValue(key, out string? raw)
                && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                values[key] = Bucket(value);
            }
        }

        foreach (string key in ModelSettings)
        {
            if (settings.TryGetValue(key, out string? raw))
            {
                string trimmed = raw.Trim();
                // The trimmed text is what gets reported, and the predicate trims again itself, so
                // surrounding spaces never decide the outcome or reach the bundle.
                values[key] = trimmed.Length == 0 ? "default" : IsPublicModelOrAgent(raw) ? trimmed : "custom";
            }
        }

        // The two free-form commands are reported as whether the user filled one in at all, and
        // nothing else. The text itself is a command line, which is the single most likely place
        // for a path, a token or a hostname, so it is never classified as "custom" either: the
        // older summary quoted it whenever it failed its own pattern, which is to say whenever it
        // contained any of those things.
        values["customEditorConfigured"] = HasValue(settings, "editor.customCommand");
        values["customAgentCommandConfigured"] = HasValue(settings, "terminal.agentCommand");

        // The default shell is an executable path, a hostname, a command name or a command line,
        // so each value is reduced to the narrow list of shells Zensavex actually launches
        // (Profiles.CliHarness.ResolveShell), or "other" for anything else. The older summary
        // reported the file name and nothing else, which kept every legitimate platform but could
        // still echo a host- or project-derived name, since it has no file extension to lean on.
        if (settings.TryGetValue("terminal.defaultShell", out string? defaultShellRaw))
        {
            // A set-but-blank shell reports "default", while a missing key leaves the entry out
            // entirely.
            values["terminal.defaultShell"] = ShellKind(defaultShellRaw);
        }

        JsonArray accounts = new();
        // Grouping on provider, status and the self-hosted flag means the output holds no
        // per-account detail, and the fixed ordering keeps two bundles from the same setup
        // byte-for-byte comparable.
        var grouped = counts.Accounts
            .GroupBy(a => (a.Provider, a.Status, SelfHosted: IsSelfHosted(a)))
            .OrderBy(g => g.Key.Provider).ThenBy(g => g.Key.Status).ThenBy(g => g.Key.SelfHosted);
        foreach (IGrouping<(ProviderKind Provider, IntegrationAccountStatus Status, bool SelfHosted), SetupAccount> group in grouped)
        {
            accounts.Add(new JsonObject
            {
                ["provider"] = group.Key.Provider.ToString(),
                ["status"] = group.Key.Status.ToString(),
                ["selfHosted"] = group.Key.SelfHosted,
                ["count"] = Bucket(group.Count()),
            });
        }

        JsonObject summary = new()
        {
            ["schema"] = Schema,
            ["counts"] = new JsonObject
            {
                ["repositories"] = Bucket(counts.Repositories),
                ["worktrees"] = Bucket(counts.Worktrees),
                ["agentWorkspaces"] = Bucket(counts.AgentWorkspaces),
                ["openPullRequests"] = Bucket(counts.OpenPullRequests),
                ["inboxPullRequests"] = Bucket(counts.InboxPrs),
                ["openAssignedIssues"] = Bucket(counts.OpenAssignedIssues),
                // Both are user-chosen locations on disk (paths, including drive roots, and
                // network shares), so they are only ever reported as a bucket, never a path.
                ["folders"] = Bucket(counts.Folders),
                ["folderSessions"] = Bucket(counts.FolderSessions),
                ["claudeProfiles"] = Bucket(claudeProfiles),
            },
            ["accounts"] = accounts,
            ["settings"] = values,
            ["database"] = new JsonObject
            {
                ["size"] = DatabaseBucket(counts.DatabaseBytes),
            },
        };

        // Present only when an install status is supplied. Booleans only, nothing that names a file.
        if (cli is not null)
        {
            // Null paths are reduced to booleans, so the shadowing and stale-link locations
            // themselves never enter the summary.
            summary["cli"] = new JsonObject
            {
                ["bundled"] = cli.CliBinaryFound,
                ["onPath"] = cli.OnPath,
                ["shadowed"] = cli.ShadowedByPath is not null,
                ["staleLink"] = cli.StaleLinkTarget is not null,
            };
        }

        return summary;
    }

    /// <summary>
    /// The summary as one line, for the diagnostics output and log. A fixed sentence built from
    /// <see cref="Bucket"/> (a closed set) and the provider enum, so no setting string reaches it.
    /// Pure, because it is shared rather than a property of the GUI ViewModel.
    /// </summary>
    public static string Describe(SetupCounts counts)
    {
        var groups = counts.Accounts
            .GroupBy(a => (a.Provider, SelfHosted: IsSelfHosted(a)))
            .OrderBy(g => g.Key.Provider).ThenBy(g => g.Key.SelfHosted)
            .Select(g => ProviderName(g.Key.Provider) + (g.Key.SelfHosted ? " (self-hosted)" : string.Empty))
            .ToList();
        // With no accounts the sentence says "none" instead of ending in an empty list.
        string accounts = groups.Count == 0 ? "none" : string.Join(", ", groups);
        // The hyphen in the bucket is swapped for an en dash only in this sentence; the JSON
        // summary keeps the plain hyphen form.
        return $"repositories {Bucket(counts.Repositories).Replace('-', '–')}, accounts: {accounts}";
    }

    /// <summary>Counts as ranges, so reported numbers cannot identify a particular installation.</summary>
    public static string Bucket(int n) => n switch
    {
        <= 0 => "0",
        1 => "1",
        <= 5 => "2-5",
        <= 20 => "6-20",
        _ => "21+",
    };

    /// <summary>The database size as a range, since the exact byte count is a fingerprint.</summary>
    public static string DatabaseBucket(long? bytes) => bytes is null ? "unknown" : bytes switch
    {
        < 52428800 => "<50 MB",
        < 209715200 => "50-200 MB",
        < 1073741824 => "200 MB-1 GB",
        _ => ">1 GB",
    };

    /// <summary>
    /// Whether an opaque model or agent id may be reported verbatim: an id Zensavex itself ships and
    /// the resolver's <c>build</c>/<c>plan</c> builtins, with or without the <c>provider/</c>
    /// routing prefix. Exposed so the predicate is testable without a database. Anything else is
    /// reported as <c>"custom"</c>, so a renamed private model or a product codename cannot escape.
    /// </summary>
    public static bool IsPublicModelOrAgent(string value)
    {
        string v = value.Trim();
        // An empty id and the two builtin agent names pass before any prefix handling, so "build"
        // and "plan" are reported only when written bare: "opencode/build" still has to match the
        // model pattern after its prefix is removed.
        if (v.Length == 0 || v is "build" or "plan")
        {
            return true;
        }

        // Only a slash after at least one character counts as a prefix; "/opus" leaves slash at 0
        // and the whole string, slash included, fails the model pattern.
        int slash = v.IndexOf('/');
        if (slash > 0)
        {
            string provider = v[..slash];
            // An unknown provider fails the whole value even when the remainder is a recognised
            // model, since the provider segment can itself be a private host or organisation name.
            if (!KnownModelProvider().IsMatch(provider))
            {
                return false;
            }

            // Only the first slash is stripped, so "openrouter/anthropic/claude-x" leaves
            // "anthropic/claude-x", which the model pattern rejects because it allows no slash.
            v = v[(slash + 1)..];
        }

        return PublicModel().IsMatch(v);
    }

    // A generic name-shape test cannot tell a personal agent ("backend-planner") from a model id,
    // so the restricted forms are matched explicitly. The family forms are model ids by definition:
    // a custom model id that happens to contain one of these substrings still matches, which is the
    // accepted direction for this open-ended field (a safe id named "my-opus-clone" is withheld).
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:(?:opus|sonnet|haiku|fable)(?:\[1m\])?|(?:claude|gpt|o[0-9]|gemini)[a-z0-9.\-]{0,32})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 1000)]
    private static partial System.Text.RegularExpressions.Regex PublicModel();

    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:anthropic|openai|google|opencode|github-copilot|openrouter)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 1000)]
    private static partial System.Text.RegularExpressions.Regex KnownModelProvider();

    /// <summary>
    /// A leading letter and at most 32 characters from letters, digits, underscore and hyphen: no
    /// dot, slash, colon, space or backslash can appear, which keeps out paths, hostnames and
    /// command lines.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,31}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 1000)]
    private static partial System.Text.RegularExpressions.Regex ChoiceValue();

    /// <summary>
    /// Whether an account reaches a server Zensavex could not name on a list. A GitHub- or
    /// Azure-DevOps-shaped host is never reported, because "has a base URL" says nothing about
    /// whether it is the user's own host, which is exactly what must not travel.
    /// </summary>
    internal static bool IsSelfHosted(SetupAccount account)
    {
        // GitHub is checked first and is never self-hosted, whatever its base URL holds.
        if (account.Provider == ProviderKind.GitHub)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(account.BaseUrl))
        {
            return false;
        }

        // A base URL that cannot be split, or yields an empty host, counts as not self-hosted, so
        // an unparseable value never produces the flag.
        return ScrubLiterals.TrySplitRemote(account.BaseUrl.Trim(), out string host, out _)
            && host.Length > 0
            && !KnownHosts.IsPublic(host)
            && KnownHosts.TenantSuffix(host) is null;
    }

    private static string ProviderName(ProviderKind provider) => provider switch
    {
        ProviderKind.AzureDevOps => "Azure DevOps",
        _ => provider.ToString(),
    };

    private static bool HasValue(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out string? raw) && !string.IsNullOrWhiteSpace(raw);

    /// <summary>
    /// The value when it could not be anything the user typed: an empty value means the harness
    /// default, and a value matching the settings page's identifier pattern cannot contain a
    /// path, a command or a hostname. Everything else, which in practice is free-form model,
    /// agent, effort, sandbox or channel text, is reported as <c>"custom"</c> rather than quoted,
    /// so the bundle keeps the fact that a non-default value is in use without carrying it.
    /// </summary>
    private static string Choice(string raw)
    {
        string value = raw.Trim();
        if (value.Length == 0)
        {
            return "default";
        }

        return ChoiceValue().IsMatch(value) ? value : "custom";
    }

    /// <summary>
    /// The kinds <c>CliHarness.ResolveShell</c> allows the terminal to actually launch, with the
    /// same suffix handling it applies, or <c>"other"</c> for anything else. An empty value means
    /// the built-in default is in use: one platform's name can carry nothing the user wrote.
    /// </summary>
    private static string ShellKind(string raw)
    {
        string value = raw.Trim();
        if (value.Length == 0)
        {
            return "default";
        }

        // LastIndexOfAny returns -1 when there is no separator, so the slice starts at 0 and a
        // bare name such as "zsh" is kept whole; "C:\\Tools\\PWSH.EXE" becomes "pwsh".
        string name = value[(value.LastIndexOfAny(['/', '\\']) + 1)..].ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            // The suffix test runs on the lowercased name, so ".EXE" is removed too; only one
            // ".exe" is stripped.
            name = name[..^4];
        }

        return name switch
        {
            "bash" or "zsh" or "fish" or "sh" or "nu" or "cmd" or "pwsh" or "powershell" => name,
            _ => "other",
        };
    }
}

using System.Diagnostics;
using System.Text.Json;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// Runs the <c>claude</c> and <c>codex</c> CLIs for the catalog: their plugin lists, Claude's
/// version, and the install and remove steps the planner builds. A CLI that is not found at start
/// is reported unavailable, and a step for it is refused rather than tried.
/// </summary>
public sealed class AgentCatalogCli : IAgentCatalogCli
{
    /// <summary>
    /// List calls get 60 seconds; install and remove steps get 5 minutes.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StepTimeout = TimeSpan.FromMinutes(5);

    private readonly string? _claude;
    private readonly string? _codex;

    /// <summary>
    /// The CLIs are located once, here. A CLI installed later stays unavailable to this instance.
    /// </summary>
    public AgentCatalogCli()
        : this(AgentCliLocator.Locate("claude"), AgentCliLocator.Locate("codex"))
    {
    }

    internal AgentCatalogCli(string? claudePath, string? codexPath)
    {
        _claude = claudePath;
        _codex = codexPath;
    }

    public bool ClaudeAvailable => _claude is not null;

    public bool CodexAvailable => _codex is not null;

    public async Task<ClaudeCatalogLists> ListClaudeAsync(string configDir, string cwd, CancellationToken cancellationToken = default)
    {
        if (_claude is null)
        {
            return new ClaudeCatalogLists(CatalogCliList<ClaudeAvailablePlugin>.Failed("Claude Code isn't installed."), []);
        }

        // The two lists run one after the other.
        var available = await RunAsync(_claude, ["plugin", "list", "--available", "--json"], configDir, cwd, ListTimeout, cancellationToken);
        var installed = await RunAsync(_claude, ["plugin", "list", "--json"], configDir, cwd, ListTimeout, cancellationToken);
        // A failed installed list becomes an empty list without a failure. Only the available list
        // reports one.
        return new ClaudeCatalogLists(
            available.Succeeded ? ParseClaudeAvailable(available.StdOut) : CatalogCliList<ClaudeAvailablePlugin>.Failed(FailureText(available)),
            installed.Succeeded ? ParseClaudeInstalled(installed.StdOut) : []);
    }

    public IReadOnlyList<ClaudeMarketplaceInfo> ReadClaudeMarketplaces(string configDir)
    {
        // An empty configDir means ~/.claude.
        var root = string.IsNullOrEmpty(configDir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
            : configDir;
        var path = Path.Combine(root, "plugins", "known_marketplaces.json");
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return [];
            }
            var marketplaces = new List<ClaudeMarketplaceInfo>();
            // { "<name>": { "source": { "source": "github", "repo": "owner/repo" } | { "source": "git", "url": "..." }, "installLocation": "..." } }
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // A default JsonElement has ValueKind Undefined, so the repo and url checks below
                // give null.
                var source = property.Value.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
                var repo = source.ValueKind == JsonValueKind.Object ? Str(source, "repo") : null;
                var url = source.ValueKind == JsonValueKind.Object ? Str(source, "url") : null;
                marketplaces.Add(new ClaudeMarketplaceInfo(
                    property.Name,
                    repo!,
                    url ?? (repo is not null ? "https://github.com/" + repo + ".git" : ""),
                    Str(property.Value, "installLocation") ?? ""));
            }
            return marketplaces;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, unreadable or malformed file reads as no marketplaces.
            return [];
        }
    }

    public async Task<CatalogCliList<CodexCatalogPlugin>> ListCodexAsync(CancellationToken cancellationToken = default)
    {
        if (_codex is null)
        {
            return CatalogCliList<CodexCatalogPlugin>.Failed("Codex isn't installed.");
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Codex runs from home with no Claude config directory.
        var marketplaces = await RunAsync(_codex, ["plugin", "marketplace", "list", "--json"], null, home, ListTimeout, cancellationToken);
        var installed = await RunAsync(_codex, ["plugin", "list", "--json"], null, home, ListTimeout, cancellationToken);
        // The result fails only when both lists fail; one success gives a partial list. The
        // failure text comes from the marketplace call.
        if (!marketplaces.Succeeded && !installed.Succeeded)
        {
            return CatalogCliList<CodexCatalogPlugin>.Failed(FailureText(marketplaces));
        }
        return ParseCodex(marketplaces.Succeeded ? marketplaces.StdOut : "", installed.Succeeded ? installed.StdOut : "");
    }

    public async Task<CliVersion?> GetClaudeVersionAsync(CancellationToken cancellationToken = default)
    {
        if (_claude is null)
        {
            return null;
        }
        // With no working directory, RunAsync uses the user's home.
        var result = await RunAsync(_claude, ["--version"], null, null, ListTimeout, cancellationToken);
        return result.Succeeded ? CliVersion.TryParse(result.StdOut) : null;
    }

    public async Task<CatalogCliStepResult> RunStepAsync(CatalogCliStep step)
    {
        var binary = step.Harness switch
        {
            "claude" => _claude,
            "codex" => _codex,
            _ => null,
        };
        if (binary is null)
        {
            return new CatalogCliStepResult(-1, "", "", Refused: true,
                RefusalReason: step.Harness == "codex" ? "Codex isn't installed." : step.Harness == "claude" ? "Claude Code isn't installed." : $"Zensavex doesn't run '{step.Harness}'.");
        }
        // On Windows, a .cmd or .bat CLI runs through a shim, and the policy may refuse a step on
        // that path. The extension match is case-sensitive.
        var throughShim = OperatingSystem.IsWindows() && Path.GetExtension(binary) is ".cmd" or ".bat";
        if (CatalogStepPolicy.Refusal(step, throughShim) is { } refusal)
        {
            return new CatalogCliStepResult(-1, "", "", Refused: true, RefusalReason: refusal);
        }
        // The caller cannot cancel a step. Only the 5-minute timeout stops it.
        return await RunAsync(binary, step.Arguments, step.ClaudeConfigDir, step.WorkingDirectory, StepTimeout, CancellationToken.None);
    }

    /// <summary>Runs one CLI and captures its output; a process that cannot start or runs past its
    /// time is a failed result with the reason in its error text, not an exception.</summary>
    private static async Task<CatalogCliStepResult> RunAsync(
        string binary, IReadOnlyList<string> arguments, string? claudeConfigDir, string? workingDirectory,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(binary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = string.IsNullOrEmpty(workingDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : workingDirectory,
        };
        foreach (var argument in arguments)
        {
            // ArgumentList hands each argument to the process as one argument, with no quoting
            // done here.
            start.ArgumentList.Add(argument);
        }
        // PATH is replaced with the augmented PATH, not appended to the inherited one.
        start.Environment["PATH"] = CliInstaller.BuildAugmentedPath();
        if (!string.IsNullOrEmpty(claudeConfigDir))
        {
            // When no config directory is given, CLAUDE_CONFIG_DIR is inherited from this process.
            start.Environment["CLAUDE_CONFIG_DIR"] = claudeConfigDir;
        }

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new CatalogCliStepResult(-1, "", ex.Message);
        }
        // Stdin is closed so a CLI that asks for input sees end of input instead of waiting until
        // the timeout.
        process.StandardInput.Close();
        // Both streams are drained before the wait, so a full output pipe can't stall the child.
        // The reads are not cancelled and finish once the process is killed.
        var stdOut = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stdErr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The wait ends on the caller's cancellation or on the timeout, whichever comes first.
        wait.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(wait.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole process tree is killed. InvalidOperationException here means the
                // process had already exited.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
            // Caller cancellation is rethrown; only a timeout becomes a result, for example
            // "Stopped after 300 seconds." for a step.
            cancellationToken.ThrowIfCancellationRequested();
            return new CatalogCliStepResult(-1, await stdOut, (await stdErr) + $"\nStopped after {timeout.TotalSeconds:0} seconds.");
        }
        return new CatalogCliStepResult(process.ExitCode, await stdOut, await stdErr);
    }

    private static string FailureText(CatalogCliStepResult result)
    {
        var text = string.IsNullOrWhiteSpace(result.StdErr) ? result.StdOut : result.StdErr;
        // Uses the first line of stderr, or of stdout when stderr is blank. With neither it reads,
        // for example, "The command exited with 1."
        return text.Trim() is { Length: > 0 } trimmed ? trimmed.Split('\n')[0] : $"The command exited with {result.ExitCode}.";
    }

    /// <summary>The rows of a list answer: a bare array, or the array under one of
    /// <paramref name="names"/>.</summary>
    private static IEnumerable<JsonElement>? Rows(JsonElement root, params string[] names)
    {
        // A bare array, or the first named property that holds an array, checked in the order
        // given. Anything else gives null.
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root.EnumerateArray();
        }
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array)
                {
                    return rows.EnumerateArray();
                }
            }
        }
        return null;
    }

    internal static CatalogCliList<ClaudeAvailablePlugin> ParseClaudeAvailable(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (Rows(document.RootElement, "available", "plugins") is not { } rows)
            {
                return CatalogCliList<ClaudeAvailablePlugin>.Failed("Claude's plugin list had an unexpected shape.");
            }
            var plugins = new List<ClaudeAvailablePlugin>();
            var skipped = 0;
            foreach (var row in rows)
            {
                var name = row.ValueKind == JsonValueKind.Object ? Str(row, "name") : null;
                var marketplace = row.ValueKind == JsonValueKind.Object ? Str(row, "marketplaceName") ?? Str(row, "marketplace") : null;
                var id = row.ValueKind == JsonValueKind.Object ? Str(row, "pluginId") ?? Str(row, "id") : null;
                // Only missing fields are taken from the id, split at the last '@': "lint@tools"
                // gives name "lint" and marketplace "tools". An '@' at index 0 is not used.
                if (id is not null && (name is null || marketplace is null) && id.LastIndexOf('@') is > 0 and var at)
                {
                    name ??= id[..at];
                    marketplace ??= id[(at + 1)..];
                }
                // Rows still lacking a name or marketplace are counted as skipped; they do not
                // fail the list.
                if (name is null || marketplace is null)
                {
                    skipped++;
                    continue;
                }
                // A string source is a local path with no URL. An object source gives its url, or
                // a GitHub URL built from repo. Otherwise the flat sourceUrl and sourcePath fields
                // are read.
                var source = row.TryGetProperty("source", out var s) ? s : default;
                var sourceUrl = source.ValueKind == JsonValueKind.String ? null
                    : source.ValueKind == JsonValueKind.Object
                        ? Str(source, "url") ?? (Str(source, "repo") is { } repo ? "https://github.com/" + repo : null)
                        : Str(row, "sourceUrl");
                var sourcePath = source.ValueKind == JsonValueKind.String ? source.GetString()
                    : source.ValueKind == JsonValueKind.Object ? Str(source, "path") : Str(row, "sourcePath");
                plugins.Add(new ClaudeAvailablePlugin(
                    id ?? name + "@" + marketplace,
                    name,
                    Str(row, "description"),
                    marketplace,
                    Str(row, "version"),
                    sourceUrl,
                    sourcePath,
                    Long(row, "installCount") ?? Long(row, "installs")));
            }
            return new CatalogCliList<ClaudeAvailablePlugin>(plugins, skipped, null);
        }
        catch (JsonException)
        {
            return CatalogCliList<ClaudeAvailablePlugin>.Failed("Claude's plugin list wasn't JSON.");
        }
    }

    internal static IReadOnlyList<ClaudeInstalledPlugin> ParseClaudeInstalled(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (Rows(document.RootElement, "installed", "plugins") is not { } rows)
            {
                // An unexpected shape or invalid JSON reads as nothing installed.
                return [];
            }
            var plugins = new List<ClaudeInstalledPlugin>();
            foreach (var row in rows)
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var id = Str(row, "pluginId") ?? Str(row, "id")
                    ?? (Str(row, "name") is { } name && (Str(row, "marketplaceName") ?? Str(row, "marketplace")) is { } marketplace ? name + "@" + marketplace : null);
                if (id is null)
                {
                    continue;
                }
                // A plugin counts as enabled unless "enabled" is literally false; a missing field
                // counts as enabled.
                plugins.Add(new ClaudeInstalledPlugin(id, Str(row, "version"), Str(row, "scope"),
                    !row.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.False));
            }
            return plugins;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Codex's marketplaces (each with the plugins it declares) and its installed list,
    /// one row per plugin id; an installed row wins over a declared one.</summary>
    internal static CatalogCliList<CodexCatalogPlugin> ParseCodex(string marketplacesJson, string installedJson)
    {
        // Plugin ids are matched case-sensitively.
        var byId = new Dictionary<string, CodexCatalogPlugin>(StringComparer.Ordinal);
        var skipped = 0;

        void Read(string json, string[] names, bool installed)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            try
            {
                using var document = JsonDocument.Parse(json);
                if (Rows(document.RootElement, names) is not { } rows)
                {
                    return;
                }
                foreach (var row in rows)
                {
                    if (installed)
                    {
                        Add(row, null, null, true);
                        continue;
                    }
                    // A marketplace row lists the plugins it declares.
                    var marketplace = row.ValueKind == JsonValueKind.Object ? Str(row, "name") : null;
                    var sourceUrl = row.ValueKind == JsonValueKind.Object && row.TryGetProperty("marketplaceSource", out var source) && source.ValueKind == JsonValueKind.Object
                        ? Str(source, "source")
                        : null;
                    if (marketplace is null || Rows(row, "plugins") is not { } declared)
                    {
                        continue;
                    }
                    foreach (var plugin in declared)
                    {
                        Add(plugin, marketplace, sourceUrl, false);
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        void Add(JsonElement row, string? marketplace, string? sourceUrl, bool installed)
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                skipped++;
                return;
            }
            var name = Str(row, "name");
            // The row's own marketplaceName overrides the marketplace it was listed under.
            marketplace = Str(row, "marketplaceName") ?? marketplace;
            var id = Str(row, "pluginId") ?? (name is not null && marketplace is not null ? name + "@" + marketplace : null);
            // A row is skipped when it has no id, or has no name and its id has no '@' after the
            // first character.
            if (id is null || name is null && id.LastIndexOf('@') <= 0)
            {
                skipped++;
                return;
            }
            name ??= id[..id.LastIndexOf('@')];
            // The marketplace comes from the part of the id after the last '@', or "" when there
            // is none.
            marketplace ??= id.LastIndexOf('@') is > 0 and var at ? id[(at + 1)..] : "";
            var ui = row.TryGetProperty("interface", out var i) && i.ValueKind == JsonValueKind.Object ? i : default;
            string? UiStr(string property) => ui.ValueKind == JsonValueKind.Object ? Str(ui, property) : null;
            var known = byId.GetValueOrDefault(id);
            // Each field comes from this row first, then from the entry already recorded for the
            // id, then "". Installed stays true once any installed row has set it. Enabled comes
            // from installed rows only; declared rows keep the known value.
            byId[id] = new CodexCatalogPlugin(
                id,
                name,
                marketplace,
                Str(row, "version") ?? known?.Version ?? "",
                installed && (!row.TryGetProperty("installed", out var inst) || inst.ValueKind != JsonValueKind.False) || (known?.Installed ?? false),
                installed ? !row.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.False : known?.Enabled ?? false,
                Str(row, "installPolicy") ?? known?.InstallPolicy ?? "",
                Str(row, "authPolicy") ?? known?.AuthPolicy ?? "",
                UiStr("displayName") ?? known?.DisplayName ?? "",
                UiStr("shortDescription") ?? Str(row, "description") ?? known?.Description ?? "",
                UiStr("developerName") ?? known?.Developer ?? "",
                Str(row, "category") ?? known?.Category ?? "",
                sourceUrl ?? known?.MarketplaceSourceUrl ?? "");
        }

        // Marketplaces are read first, so installed rows merge over the declared ones.
        Read(marketplacesJson, ["marketplaces"], installed: false);
        Read(installedJson, ["installed", "plugins"], installed: true);
        return new CatalogCliList<CodexCatalogPlugin>(byId.Values.ToList(), skipped, null);
    }

    private static string? Str(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only integers that fit in an Int64 are read; other numbers give null.
    /// </summary>
    private static long? Long(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n) ? n : null;
}

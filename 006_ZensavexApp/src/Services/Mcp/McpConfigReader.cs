using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Services;
using Zensavex.App.Services.AgentConfig;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services.Skills;


namespace Zensavex.App.Services.Mcp;

/// <summary>
/// Reads each harness's MCP configuration (Claude, Codex, OpenCode) into one
/// inventory. <b>Read-only</b>: never creates or migrates anything.
/// </summary>
public sealed class McpConfigReader : IMcpConfigReader
{
    // ~/.claude.json can grow large; the larger cap applies to it alone and
    // never raises another source's budget.
    private const long ClaudeJsonMaxBytes = 16L * 1024 * 1024;
    private const long ConfigMaxBytes = 1024 * 1024;

    private readonly McpReaderEnvironment _env;
    private readonly Func<string, ConfigRead> _read;
    private readonly ILogger? _logger;

    public McpConfigReader(ILogger<McpConfigReader>? logger = null)
        : this(McpReaderEnvironment.Current(), null, logger)
    {
    }

    internal McpConfigReader(McpReaderEnvironment env, Func<string, ConfigRead>? readFile, ILogger? logger)
    {
        _env = env;
        _logger = logger;
        // Only ~/.claude.json gets the larger cap; every other source keeps
        // the ordinary one. An injected reader still honours the forbidden
        // path check.
        _read = readFile is null
            ? path => AgentConfigFile.Read(path, path.EndsWith(".claude.json", StringComparison.Ordinal)
                ? ClaudeJsonMaxBytes
                : ConfigMaxBytes)
            : path => AgentConfigFile.IsForbidden(path)
                ? new ConfigRead(ConfigReadStatus.Forbidden, null)
                : readFile(path);
    }

    // ── Entry points ────────────────────────────────────────────────

    /// <summary>
    /// Workspace-independent inventory across the given Claude targets. When
    /// <paramref name="claude"/> is empty the default surface is read.
    /// </summary>
    public Task<McpConfigSnapshot> ReadMachineAsync(
        IReadOnlyList<McpClaudeTarget> claude,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var b = new Builder();
            // Managed policy: read once and shared by every target.
            var managed = ReadClaudeManaged(b);
            // An empty target list becomes one default target with no config directory and no
            // label, so the default Claude surface is still read.
            var targets = claude.Count == 0
                ? (IReadOnlyList<McpClaudeTarget>)[new McpClaudeTarget(null, null)]
                : claude;
            foreach (var target in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var group = new List<Candidate>();
                Guard(b, () => ReadClaudeUser(b, group, target));
                // Account-wide (non-project) MCP declared in the account
                // plugins.
                Guard(b, () => ReadClaudePlugins(b, group, target, worktree: null));
                b.AddClaudeGroup(group, managed, _ => McpServerState.Declared);
            }
            Guard(b, () => ReadCodex(b, worktree: null));
            Guard(b, () => ReadOpenCode(b, worktree: null));
            return b.Build(_logger);
        }, cancellationToken);

    /// <summary>
    /// Visible servers for one worktree, with the declared state of each.
    /// </summary>
    public Task<McpConfigSnapshot> ReadWorkspaceAsync(
        string worktreePath, McpClaudeTarget claude,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var b = new Builder();
            var managed = ReadClaudeManaged(b);
            // The git layout supplies the project key and local settings
            // root; otherwise the worktree itself is used.
            var roots = GitLayout.ClaudeRootsFor(worktreePath);
            var worktreeKey = roots?.McpProjectKey ?? SkillPaths.Canonicalize(worktreePath);
            var project = ReadClaudeProjectEntry(b, claude, worktreeKey, worktreePath);

            var group = new List<Candidate>();
            Guard(b, () => ReadClaudeUser(b, group, claude));
            Guard(b, () => ReadClaudeLocal(group, claude, project));
            Guard(b, () => ReadClaudeProject(b, group, claude, worktreePath, roots?.LocalSettingsRoot ?? worktreePath, project));
            Guard(b, () => ReadClaudePlugins(b, group, claude, worktreePath));
            // Project-scope servers keep the state the approval policy already gave them, which
            // includes the disabled list. Every other scope is enabled unless its name is in the
            // project's disabled list.
            b.AddClaudeGroup(group, managed, c => c.Scope == McpScope.Project
                ? c.State
                : project.DisabledServers.Contains(c.Name)
                    ? McpServerState.Disabled
                    : McpServerState.Enabled);
            // Cancellation is checked only here, between the Claude and Codex reads. A cancel
            // during the Claude reads is seen here or by Guard.
            cancellationToken.ThrowIfCancellationRequested();
            Guard(b, () => ReadCodex(b, worktreePath));
            Guard(b, () => ReadOpenCode(b, worktreePath));
            return b.Build(_logger);
        }, cancellationToken);

    /// <summary>
    /// A provider's own read errors are that provider's outcome, not the
    /// whole inventory's: one corrupt, oversized, or unreadable source file
    /// must not discard the other harnesses' servers or the failure
    /// summary. Cancellation still propagates.
    /// </summary>
    private static void Guard(Builder b, Action read)
    {
        try { read(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Only a count is kept; the exception and its message are dropped, so nothing from the
            // failing file can leak into logs.
            b.SwallowedFailures++;
        }
    }

    // ── Claude ──────────────────────────────────────────────────────

    /// <summary>
    /// Machine-wide managed MCP list (managed-mcp.json). <c>null</c> when the
    /// file is absent or could not be read; when it could not be read, the builder
    /// gives every other Claude candidate the managed-policy state.
    /// </summary>
    private List<McpServerInfo>? ReadClaudeManaged(Builder b)
    {
        var path = Path.Combine(_env.ClaudeManagedDir, "managed-mcp.json");
        if (!TryReadJson(b, "claude", McpScope.Managed, path, out var doc, reportFailure: true)) return null;
        using var _ = doc;
        var list = new List<McpServerInfo>();
        var root = doc.RootElement;
        var servers = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("mcpServers", out var m) ? m : root;
        foreach (var (name, def) in ServersOf(servers))
            list.Add(FromClaudeDefinition(name, def, McpScope.Managed, path, "managed", McpServerState.Enabled));
        return list;
    }

    /// <summary>User-scope servers from the target's global config.</summary>
    private void ReadClaudeUser(
        Builder b, List<Candidate> group, McpClaudeTarget target)
    {
        var path = _env.ClaudeGlobalConfigFor(target.ConfigDirectory);
        if (!TryReadJson(b, "claude", McpScope.User, path, out var doc, reportFailure: true)) return;
        using var _ = doc;
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
        if (!doc.RootElement.TryGetProperty("mcpServers", out var servers)) return;

        foreach (var (name, def) in ServersOf(servers))
            group.Add(new Candidate(FromClaudeDefinition(name, def, McpScope.User, path, target.Label)));
    }

    /// <summary>
    /// Local servers, disabled names, trust and legacy approvals from the
    /// worktree's entry in the global config's <c>projects</c> map.
    /// </summary>
    private McpConfigReader.ProjectEntry ReadClaudeProjectEntry(
        Builder b, McpClaudeTarget target, string worktreeKey, string worktree)
    {
        var path = _env.ClaudeGlobalConfigFor(target.ConfigDirectory);
        // The user read already reports failures for this same global config file, so reporting
        // here too would list it twice.
        if (!TryReadJson(b, "claude", McpScope.Local, path, out var doc, reportFailure: false))
            return ProjectEntry.None(path);
        using var _ = doc;
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("projects", out var projects)
            || projects.ValueKind != JsonValueKind.Object)
            return ProjectEntry.None(path);

        // Claude Code records the CANONICAL path (realpath) as the key — a
        // macOS /var worktree lands under /private/var. When the supplied
        // path is the symlinked form and canonicalizing it changed it, that
        // key's entry is merged as well. Identical keys need only one lookup.
        var entries = new[] { worktreeKey, SkillPaths.Canonicalize(worktree),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(worktree)) }
            .Distinct(StringComparer.Ordinal)
            .Select(key => projects.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Object ? e : (JsonElement?)null)
            .Where(e => e is not null).Select(e => e!.Value).ToList();
        var localServers = new List<McpServerInfo>();
        // Local server definitions come only from the entry under the primary key. The other
        // matching entries contribute only disabled names, trust and approvals.
        if (projects.TryGetProperty(worktreeKey, out var mine)
            && mine.ValueKind == JsonValueKind.Object
            && mine.TryGetProperty("mcpServers", out var localDefs))
        {
            foreach (var (name, def) in ServersOf(localDefs))
                localServers.Add(FromClaudeDefinition(name, def, McpScope.Local, path, target.Label));
        }

        // Disabled names, trust and legacy approvals are merged across every
        // matching entry.
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        bool? trusted = null;
        var legacyEnabled = new List<string>();
        var legacyDisabled = new List<string>();
        foreach (var entry in entries)
        {
            disabled.UnionWith(StringArray(entry, "disabledMcpServers"));
            // OR, don't overwrite: the entries could disagree. A false key
            // in a later entry must never erase a true already seen.
            if (entry.TryGetProperty("hasTrustDialogAccepted", out var v)
                && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                trusted = (trusted ?? false) || v.GetBoolean();
            legacyEnabled.AddRange(StringArray(entry, "enabledMcpjsonServers"));
            legacyDisabled.AddRange(StringArray(entry, "disabledMcpjsonServers"));
        }
        // The legacy lists are returned as a layer whose enableAll is always false; they can only
        // list names.
        return new ProjectEntry(path, localServers, disabled, trusted,
            new McpApprovalLayer(false, legacyEnabled, legacyDisabled));
    }

    private static void ReadClaudeLocal(List<Candidate> group, McpClaudeTarget target, ProjectEntry project)
    {
        // Already parsed from the projects entry at local scope.
        foreach (var server in project.LocalServers)
            group.Add(new Candidate(server));
    }

    /// <summary>
    /// Worktree <c>.mcp.json</c>: each candidate's state comes from
    /// <see cref="ClaudeMcpApprovalPolicy"/> over project trust, the
    /// approval layers and the project's disabled list.
    /// </summary>
    private void ReadClaudeProject(
        Builder b, List<Candidate> group, McpClaudeTarget target,
        string worktree, string localSettingsRoot, ProjectEntry project)
    {
        var configPath = Path.Combine(worktree, ".mcp.json");
        if (!TryReadJson(b, "claude", McpScope.Project, configPath, out var doc, reportFailure: true)) return;
        using var _ = doc;

        // All settings layers are loaded regardless of project trust.
        var user = ApprovalLayer(Path.Combine(_env.ClaudeHomeFor(target.ConfigDirectory), "settings.json"));
        var shared = ApprovalLayer(Path.Combine(worktree, ".claude", "settings.json"));
        // settings.local.json and the legacy approvals from the projects
        // entry form one local layer: enableAll in either enables all, and
        // their lists are combined.
        var local = Merge(
            ApprovalLayer(Path.Combine(localSettingsRoot, ".claude", "settings.local.json")),
            project.LegacyApprovals);
        var managed = ApprovalLayer(Path.Combine(_env.ClaudeManagedDir, "managed-settings.json"));

        var root = doc.RootElement;
        var servers = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("mcpServers", out var m) ? m : root;
        foreach (var (name, def) in ServersOf(servers))
        {
            var state = ClaudeMcpApprovalPolicy.Evaluate(
                name, project.Trusted, user, shared, local, managed,
                project.DisabledServers.Contains(name));
            group.Add(new Candidate(FromClaudeDefinition(
                name, def, McpScope.Project, configPath, target.Label, state)));
        }
    }

    /// <summary>
    /// Servers declared by installed, enabled Claude plugins. User or managed
    /// installs are preferred; with a worktree, local or project installs
    /// are considered next.
    /// </summary>
    private void ReadClaudePlugins(
        Builder b, List<Candidate> group, McpClaudeTarget target, string? worktree)
    {
        var claudeHome = _env.ClaudeHomeFor(target.ConfigDirectory);
        var installs = ClaudePluginRegistry.ReadInstalls(Path.Combine(
            claudeHome, "plugins", "installed_plugins.json"));
        if (installs is null) return;
        // Enablement from each settings level; the project and local levels
        // exist only for a worktree.
        var user = ClaudePluginRegistry.ReadEnabledPlugins(Path.Combine(claudeHome, "settings.json"));
        var manager = ClaudePluginRegistry.ReadEnabledPlugins(Path.Combine(_env.ClaudeManagedDir, "managed-settings.json"));
        IReadOnlyDictionary<string, bool>? project = null;
        IReadOnlyDictionary<string, bool>? local = null;
        if (worktree is not null)
        {
            project = ClaudePluginRegistry.ReadEnabledPlugins(Path.Combine(worktree, ".claude", "settings.json"));
            // Worktree-local plugin settings follow the same local settings root.
            var localRoot = GitLayout.ClaudeRootsFor(worktree)?.LocalSettingsRoot ?? worktree;
            local = ClaudePluginRegistry.ReadEnabledPlugins(Path.Combine(localRoot, ".claude", "settings.local.json"));
        }

        foreach (var (id, entries) in installs)
        {
            // Each plugin id can have several install records; the last matching user or managed
            // record wins. A record only counts when the enablement policy, fed all four settings
            // levels, says the plugin is enabled for that record's scope.
            var install = entries.LastOrDefault(i => i.Scope is Zensavex.Application.Services.PluginInstallScope.User or
                Zensavex.Application.Services.PluginInstallScope.Managed &&
                ClaudePluginEnablementPolicy.IsEnabled(id, i.Scope, [user, project, local, manager]));
            // Local and project installs are a fallback, tried only for a worktree and only when
            // no user or managed install qualified. At machine level a plugin installed only per
            // project never appears.
            if (install is null && worktree is not null)
                install = entries.LastOrDefault(i => i.Scope is Zensavex.Application.Services.PluginInstallScope.Local or
                    Zensavex.Application.Services.PluginInstallScope.Project &&
                    ClaudePluginEnablementPolicy.IsEnabled(id, i.Scope, [user, project, local, manager]));
            if (install is null) continue;
            // The plugin id's part before the first '@' names the server prefix, so "tool@market"
            // with server "api" becomes "plugin:tool:api". An id without '@' is used whole.
            var pluginName = id.Split('@')[0];
            foreach (var (file, servers) in PluginServerSources(b, install.InstallPath))
                foreach (var (name, def) in servers)
                    group.Add(new(FromClaudeDefinition(
                        $"plugin:{pluginName}:{name}", def, McpScope.Plugin, file,
                        id)));
        }
    }

    private IEnumerable<(string Source, List<(string Name, JsonElement Definition)> Servers)> PluginServerSources(
        Builder b, string installPath)
    {
        // An unreadable or undecodable plugin source is recorded as a
        // failure. Servers come from the plugin's own .mcp.json and from
        // mcpServers in its .claude-plugin/plugin.json manifest.
        var list = new List<(string, List<(string, JsonElement)>)>();
        var configPath = Path.Combine(installPath, ".mcp.json");
        if (TryReadJson(b, "claude", McpScope.Plugin, configPath, out var doc))
        {
            using var parsed = doc;
            var root = parsed.RootElement;
            var servers = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("mcpServers", out var m) ? m : root;
            // Clone detaches each definition from its document, which is disposed when this block
            // exits; the caller enumerates the list afterwards.
            list.Add((configPath, ServersOf(servers).Select(x => (x.Name, x.Definition.Clone())).ToList()));
        }

        // The plugin manifest may declare mcpServers too (inline, or a POSIX
        // relative path resolved ONLY inside the installed plugin root).
        var manifestPath = Path.Combine(installPath, ".claude-plugin", "plugin.json");
        if (TryReadJson(b, "claude", McpScope.Plugin, manifestPath, out var mdoc))
        {
            using var parsed = mdoc;
            JsonElement paths;
            if (parsed.RootElement.ValueKind == JsonValueKind.Object
                && parsed.RootElement.TryGetProperty("mcpServers", out paths))
            {
                List<string> references;
                references = paths.ValueKind switch
                {
                    JsonValueKind.Array => paths.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!).ToList(),
                    JsonValueKind.String => [paths.GetString()!],
                    _ => []
                };
                // An object value is an inline server map. Arrays and strings are treated as file
                // references instead, so one manifest yields either inline servers or referenced
                // files, never both.
                if (paths.ValueKind == JsonValueKind.Object)
                    list.Add((manifestPath, ServersOf(paths).Select(x => (x.Name, x.Definition.Clone())).ToList()));
                foreach (var raw in references)
                {
                    // Only "./"-relative references are followed, and any ".." is refused
                    // outright, before the resolved path is checked as well.
                    if (!raw.StartsWith("./", StringComparison.Ordinal) || raw.Contains("..", StringComparison.Ordinal)) continue;
                    var full = Path.GetFullPath(Path.Combine(installPath, raw));
                    // The resolved file must stay under the install root. The plugin's own
                    // .mcp.json is skipped here because it was already read above, and listing it
                    // again would duplicate its servers.
                    if (!SkillPaths.IsUnder(full, installPath)
                        || SkillPaths.Comparer.Equals(full, Path.GetFullPath(configPath))) continue;
                    if (TryReadJson(b, "claude", McpScope.Plugin, full, out var pdoc))
                        using (pdoc)
                        {
                            var root = pdoc.RootElement;
                            var servers = root.ValueKind == JsonValueKind.Object
                                && root.TryGetProperty("mcpServers", out var s) ? s : root;
                            list.Add((full, ServersOf(servers).Select(x => (x.Name, x.Definition.Clone())).ToList()));
                        }
                }
            }
        }
        return list;
    }

    private McpApprovalLayer ApprovalLayer(string settingsPath)
    {
        var read = _read(settingsPath);
        if (read.Status != ConfigReadStatus.Ok) return McpApprovalLayer.None;
        try
        {
            using var doc = JsonDocument.Parse(read.Text!, AgentConfigFile.JsoncOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return McpApprovalLayer.None;
            return new McpApprovalLayer(
                root.TryGetProperty("enableAllProjectMcpServers", out var all)
                    && all.ValueKind == JsonValueKind.True,
                StringArray(root, "enabledMcpjsonServers"),
                StringArray(root, "disabledMcpjsonServers"));
        }
        catch (JsonException) { return McpApprovalLayer.None; }
    }

    /// <summary>
    /// Enable-all is OR-ed and the lists are concatenated. Enabled [a] and enabled [b] give enabled
    /// [a, b], and duplicate names are kept.
    /// </summary>
    private static McpApprovalLayer Merge(McpApprovalLayer a, McpApprovalLayer b) => new(
        a.EnableAll || b.EnableAll,
        [..a.Enabled, ..b.Enabled],
        [..a.Disabled, ..b.Disabled]);

    internal static McpServerInfo FromClaudeDefinition(
        string name, JsonElement def, McpScope scope, string source,
        string? label, McpServerState state = McpServerState.Enabled)
    {
        if (def.ValueKind != JsonValueKind.Object)
            return Unparsed("claude", name, scope, source, label);

        var type = StringOf(def, "type");
        var command = StringOf(def, "command");
        var url = StringOf(def, "url");
        // An explicit type wins. Without one, a command means stdio and otherwise a url means
        // HTTP. An unrecognised type is Unknown even when a command is present.
        var transport = type switch
        {
            "stdio" => McpTransport.Stdio,
            "http" or "streamable-http" => McpTransport.Http,
            "sse" => McpTransport.Sse,
            "ws" or "websocket" => McpTransport.WebSocket,
            null when command is not null => McpTransport.Stdio,
            null when url is not null => McpTransport.Http,
            _ => McpTransport.Unknown,
        };

        // Only the count of arguments is kept; the argument strings are never copied out.
        var args = def.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.GetArrayLength() : 0;

        // Only the command name and the URL host pass through the redaction helpers, never the raw
        // values.
        return new McpServerInfo("claude", name, scope, transport,
            McpRedaction.CommandName(command),
            McpRedaction.UrlHost(url),
            source, label, state,
            ShadowedBy: null,
            // Env and header VALUES are never copied out. Key NAMES are
            // configuration metadata and shown.
            EnvKeys: def.TryGetProperty("env", out var env) ? McpRedaction.KeysOf(env) : [],
            HeaderKeys: def.TryGetProperty("headers", out var headers) ? McpRedaction.KeysOf(headers) : [],
            ArgumentCount: args,
            // Helper presence is metadata; the helper program itself is
            // never displayed.
            HasHeadersHelper: def.TryGetProperty("headersHelper", out _),
            HasOAuth: def.TryGetProperty("oauth", out _));
    }

    internal static McpServerInfo Unparsed(
        string harness, string name, McpScope scope, string? source, string? label) =>
        new(harness, name, scope, McpTransport.Unknown, null, null,
            source, label, McpServerState.Unparsed, ShadowedBy: null, EnvKeys: [], HeaderKeys: [],
            ArgumentCount: 0, HasHeadersHelper: false, HasOAuth: false);

    /// <summary>
    /// Reads one JSON config. A missing or forbidden file means "no servers";
    /// any other read error is recorded as a source failure unless
    /// <paramref name="reportFailure"/> is false.
    /// </summary>
    private bool TryReadJson(
        Builder b, string harness, McpScope scope, string path,
        out JsonDocument doc, bool reportFailure = true)
    {
        // The out value must be assigned on every path; callers use it only after a true return.
        doc = null!;
        var status = AgentConfigFile.ReadJson(path, ConfigMaxBytes, out doc!, _read);
        if (status == ConfigReadStatus.Ok) return true;
        // A missing file is "no servers", not a failure worth surfacing.
        if (reportFailure && status != ConfigReadStatus.Missing && status != ConfigReadStatus.Forbidden)
            b.Failures.Add(new McpSourceFailure(harness, scope, path,
                status switch
                {
                    ConfigReadStatus.TooLarge => McpReadFailure.TooLarge,
                    ConfigReadStatus.AccessDenied => McpReadFailure.ReadFailed,
                    _ => McpReadFailure.Undecodable,
                }));
        return false;
    }

    /// <summary>
    /// A non-object value, such as an array or a scalar, yields no servers rather than throwing.
    /// </summary>
    internal static IEnumerable<(string Name, JsonElement Definition)> ServersOf(JsonElement servers)
        => servers.ValueKind != JsonValueKind.Object
            ? []
            : servers.EnumerateObject().Select(p => (p.Name, p.Value));

    private static string? StringOf(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static List<string> StringArray(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Array)
            return [];
        return v.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!)
            .ToList();
    }

    // ── OpenCode ────────────────────────────────────────────────────

    private void ReadOpenCode(Builder b, string? worktree)
    {
        // Files are read in ascending precedence and each server is deep
        // merged, so a higher source only changes the fields it mentions.
        var files = new List<(string Path, McpScope Scope)>
        {
            (Path.Combine(_env.OpenCodeConfigDir, "config.json"), McpScope.User),
            (Path.Combine(_env.OpenCodeConfigDir, "opencode.json"), McpScope.User),
            (Path.Combine(_env.OpenCodeConfigDir, "opencode.jsonc"), McpScope.User),
        };
        // The file named by the environment variable is added after the three default user files,
        // so it overrides them. Every project file is added later still and overrides it.
        if (_env.OpenCodeConfigEnv is { } custom)
            files.Add((custom, McpScope.User));
        if (worktree is not null)
        {
            files.Add((Path.Combine(worktree, "opencode.json"), McpScope.Project));
            files.Add((Path.Combine(worktree, "opencode.jsonc"), McpScope.Project));
            files.Add((Path.Combine(worktree, ".opencode", "opencode.json"), McpScope.Project));
            files.Add((Path.Combine(worktree, ".opencode", "opencode.jsonc"), McpScope.Project));
        }

        var merged = new Dictionary<string, (JsonObject Node, string Source, McpScope Scope)>(StringComparer.Ordinal);
        foreach (var (path, scope) in files)
        {
            if (!TryReadJson(b, "opencode", scope, path, out var doc)) continue;
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("mcp", out var mcp)
                    || mcp.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in mcp.EnumerateObject())
                {
                    var raw = prop.Value.GetRawText();
                    // The raw text is reparsed into a mutable node so it outlives the disposed
                    // document and can be merged.
                    if (JsonNode.Parse(raw) is not JsonObject node) continue; // not an object → ignore
                    var isServerDefinition = node.ContainsKey("type") || node.ContainsKey("command")
                        || node.ContainsKey("url");
                    if (merged.TryGetValue(prop.Name, out var acc))
                    {
                        // The accumulated node is mutated in place, so all earlier sources' fields
                        // survive unless a later file names them.
                        DeepMerge(acc.Node, node);
                        // A fragment that only sets fields such as enabled or environment keeps
                        // the earlier file as the source. A later fragment can therefore change a
                        // server's state while the displayed source stays with the file that
                        // defined it.
                        merged[prop.Name] = isServerDefinition
                            ? (acc.Node, path, scope) // defines the server: attribute to this file
                            : acc;                    // fragment has no server fields; keep prior attribution
                    }
                    else
                    {
                        merged[prop.Name] = (node, path, scope);
                    }
                }
            }
        }

        // Ordinal name order keeps the output stable whatever order the files were read in.
        foreach (var (name, (def, source, scope)) in merged.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            b.Servers.Add(FromOpenCodeDefinition(name, def, scope, source));
    }

    /// <summary>
    /// Objects merge recursively, arrays/scalars replace.
    /// </summary>
    private static void DeepMerge(JsonObject target, JsonObject incoming)
    {
        foreach (var (key, value) in incoming)
        {
            // Recursion happens only when both sides are objects. An incoming object over an
            // existing scalar or array replaces it whole.
            if (value is JsonObject childIn && target[key] is JsonObject childOut)
                DeepMerge(childOut, childIn);
            else
                target[key] = value?.DeepClone();
        }
    }

    internal static McpServerInfo FromOpenCodeDefinition(
        string name, JsonObject def, McpScope scope, string source)
    {
        var type = def["type"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : null;
        var command = def["command"] is JsonArray c
            ? c.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null).ToList()
            : null;
        var url = def["url"] is JsonValue uv && uv.TryGetValue<string>(out var u) ? u : null;
        if (type is null && command is null && url is null)
            return Unparsed("opencode", name, scope, source, null);
        // A command array with any non-string element cannot be shown faithfully, so the whole
        // server is Unparsed.
        if (command is not null && command.Any(x => x is null))
            return Unparsed("opencode", name, scope, source, null);
        // A missing or non-boolean enabled value counts as enabled.
        var enabled = def["enabled"] is JsonValue ev && ev.TryGetValue<bool>(out var e) ? e : true;

        return new McpServerInfo("opencode", name, scope,
            type switch
            {
                "remote" => McpTransport.Http,
                "local" => McpTransport.Stdio,
                _ when command is not null => McpTransport.Stdio,
                _ => McpTransport.Http,
            },
            // OpenCode puts the executable at the front of its command array.
            McpRedaction.CommandName(command),
            McpRedaction.UrlHost(url),
            source, null, enabled ? McpServerState.Enabled : McpServerState.Disabled,
            ShadowedBy: null,
            // Keys only — values of env/headers are never stored.
            EnvKeys: def["environment"] is JsonObject env
                ? McpRedaction.Cap(env.Select(p => p.Key)) : [],
            HeaderKeys: def["headers"] is JsonObject headers
                ? McpRedaction.Cap(headers.Select(p => p.Key)) : [],
            ArgumentCount: command is { Count: > 1 } ? command.Count - 1 : 0,
            HasHeadersHelper: false,
            HasOAuth: def.ContainsKey("oauth"));
    }

    // ── Codex ───────────────────────────────────────────────────────

    private void ReadCodex(Builder b, string? worktree)
    {
        var userPath = Path.Combine(_env.CodexHome, "config.toml");
        var userToml = ReadToml(b, McpScope.User, userPath);
        // A missing or unreadable user config yields no user servers, and also leaves project
        // trust null below.
        var user = userToml is null ? [] : CodexConfigProjection.ReadMcpServers(userToml)
            .Select(c => FromCodex(c, McpScope.User, userPath)).ToList();

        var project = new List<McpServerInfo>();
        if (worktree is not null)
        {
            // The project config is read only for a worktree; its trust
            // comes from the user config's project entries.
            var projectPath = Path.Combine(worktree, ".codex", "config.toml");
            var projectToml = ReadToml(b, McpScope.Project, projectPath);
            if (projectToml is not null)
            {
                var trusted = userToml is null
                    ? null
                    : CodexConfigProjection.ReadTrust(userToml, GitLayout.CodexTrustCandidates(worktree));
                project = CodexConfigProjection.ReadMcpServers(projectToml)
                    .Select(c => FromCodex(c, McpScope.Project, projectPath)).ToList();
                // Without explicit trust every parsed project server is
                // blocked; with it, project servers override same-named
                // user servers.
                if (!(trusted ?? false))
                {
                    project = project.Select(s => s.State == McpServerState.Unparsed ? s
                        : s with { State = McpServerState.Blocked }).ToList();
                }
                if (trusted ?? false)
                {
                    // Only parsed project servers shadow user servers of the same ordinal name. An
                    // unparsed project entry leaves the user server as it is.
                    var overridden = project.Where(p => p.State != McpServerState.Unparsed)
                        .Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
                    user = user
                        .Select(u => overridden.Contains(u.Name)
                            ? u with { State = McpServerState.Overridden, ShadowedBy = McpScope.Project }
                            : u)
                        .ToList();
                }
            }
        }

        // User servers are added before project servers, so an overridden user entry appears ahead
        // of the project entry that shadows it.
        b.Servers.AddRange(user);
        b.Servers.AddRange(project);
    }

    /// <summary>
    /// An unreadable or undecodable config surfaces as its own failure
    /// instead of vanishing into "no servers".
    /// </summary>
    private TomlTable? ReadToml(
        Builder b, McpScope scope, string path)
    {
        var read = _read(path);
        // A missing or forbidden file is treated as absent and adds no failure, as in the JSON
        // path.
        if (read.Status is ConfigReadStatus.Missing or ConfigReadStatus.Forbidden)
            return null; // genuinely absent, not a failure
        if (read.Status != ConfigReadStatus.Ok)
        {
            b.Failures.Add(new McpSourceFailure("codex", scope, path,
                read.Status switch
                {
                    ConfigReadStatus.TooLarge => McpReadFailure.TooLarge,
                    ConfigReadStatus.AccessDenied => McpReadFailure.ReadFailed,
                    _ => McpReadFailure.Unreadable,
                }));
            return null;
        }
        var parsed = TomlSubsetReader.Parse(read.Text);
        // A null root means the text was read but could not be parsed as the supported TOML
        // subset.
        if (parsed.Root is null)
        {
            b.Failures.Add(new McpSourceFailure("codex", scope, path, McpReadFailure.Undecodable));
            return null;
        }
        return parsed.Root;
    }

    private static McpServerInfo FromCodex(CodexMcpServerConfig config, McpScope scope, string source)
    {
        if (config.Unparsed) return Unparsed("codex", config.Name, scope, source, null);

        return new McpServerInfo("codex", config.Name, scope,
            config.Url is not null ? McpTransport.Http : McpTransport.Stdio,
            // Command is argv[0], the executable that will run.
            McpRedaction.CommandName(config.Command),
            McpRedaction.UrlHost(config.Url),
            source, null,
            config.Enabled == false ? McpServerState.Disabled : McpServerState.Enabled,
            ShadowedBy: null, EnvKeys: McpRedaction.Cap(config.EnvKeys), HeaderKeys: McpRedaction.Cap(config.HeaderKeys),
            ArgumentCount: config.ArgumentCount, HasHeadersHelper: false, HasOAuth: false);
    }

    /// <summary>
    /// What the global config's projects map says about one worktree.
    /// </summary>
    private sealed record ProjectEntry(
        string SourceFile,
        IReadOnlyList<McpServerInfo> LocalServers,
        HashSet<string> DisabledServers,
        bool? Trusted,
        McpApprovalLayer LegacyApprovals)
    {
        /// <summary>No projects entry: no local servers, nothing disabled,
        /// trust unknown, no legacy approvals.</summary>
        public static ProjectEntry None(string source) =>
            new(source, [], new HashSet<string>(StringComparer.Ordinal), null, McpApprovalLayer.None);
    }

    /// <summary>One Claude declaration awaiting name dedup in the builder.</summary>
    private sealed record Candidate(McpServerInfo Server)
    {
        public string Name => Server.Name;
        public McpScope Scope => Server.Scope;
        public McpServerState State => Server.State;
    }

    private sealed class Builder
    {
        public List<McpServerInfo> Servers { get; } = [];
        public List<McpSourceFailure> Failures { get; } = [];
        /// <summary>
        /// Count of read failures deliberately <em>swallowed</em> so one
        /// provider's outcome would not discard the rest of the inventory.
        /// Diagnostic aggregate only — never paths, file contents, or
        /// server definitions.
        /// </summary>
        public int SwallowedFailures { get; set; }

        /// <summary>
        /// A Claude server declared at several scopes keeps exactly one
        /// winner (local, then project, then user, then any other scope);
        /// the rest are overridden by the winner's scope.
        /// </summary>
        private static int Rank(McpScope scope) => scope switch
        {
            McpScope.Local => 0,
            McpScope.Project => 1,
            McpScope.User => 2,
            _ => 3,
        };

        public void AddClaudeGroup(
            List<Candidate> group, List<McpServerInfo>? managed,
            Func<Candidate, McpServerState> stateFor)
        {
            // When the managed list exists but could not be read, its policy is
            // unknown, so every parsed candidate takes the managed-policy state.
            bool unreadableManaged = Failures.Any(f => f.Scope == McpScope.Managed);
            foreach (var g in group.GroupBy(c => c.Name, StringComparer.Ordinal))
            {
                // OrderBy is stable, so when two candidates share a rank, as two plugin
                // declarations do, the one added first wins.
                var ranked = g.OrderBy(c => Rank(c.Scope)).ToList();
                var winner = ranked[0];
                foreach (var c in ranked)
                {
                    // Unparsed always stays unparsed. Otherwise, when the managed list is unreadable,
                    // the managed-policy state replaces both the winner state and Overridden for every
                    // candidate.
                    var state = c.State == McpServerState.Unparsed
                        ? McpServerState.Unparsed
                        : unreadableManaged
                            ? McpServerState.ManagedPolicyUnknown
                            : ReferenceEquals(c, winner) ? stateFor(c) : McpServerState.Overridden;
                    Servers.Add(c.Server with
                    {
                        State = state,
                        ShadowedBy = state == McpServerState.Overridden ? winner.Scope : null,
                    });
                }
            }
            // The managed list is shared by every target, so it is added
            // only once.
            if (managed is not null)
            {
                // In machine mode this runs once per target with the same managed list. The check
                // adds it only on the first pass, so the managed servers appear once.
                if (!Servers.Any(s => s.Scope == McpScope.Managed && s.HarnessKind == "claude"))
                {
                    Servers.AddRange(managed);
                }
            }
        }

        public McpConfigSnapshot Build(ILogger? logger)
        {
            logger?.LogDebug(
                "MCP config read: {ServerCount} servers, {FailureCount} unreadable sources, {Swallowed} skipped",
                Servers.Count, Failures.Count, SwallowedFailures);
            return new McpConfigSnapshot(Servers.ToList(), Failures.ToList());
        }
    }
}

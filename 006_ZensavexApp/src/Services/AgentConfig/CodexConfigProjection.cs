namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// Args are kept only as a count and env/header tables only as key names; no values are stored.
/// </summary>
internal sealed record CodexMcpServerConfig(
    string Name,
    string? Command,
    int ArgumentCount,
    string? Url,
    IReadOnlyList<string>? EnvKeys,
    IReadOnlyList<string> HeaderKeys,
    bool? Enabled,
    bool HasBearerTokenEnvVar,
    bool HasEnvHttpHeaders,
    bool Unparsed);

internal static class CodexConfigProjection
{
    private const string McpServersKey = "mcp_servers";
    private const string PluginsKey = "plugins";
    private const string ProjectsKey = "projects";

    public static IReadOnlyList<CodexMcpServerConfig> ReadMcpServers(TomlTable root)
    {
        var servers = root.GetTable(McpServersKey);
        if (servers is null)
            return [];

        var result = new List<CodexMcpServerConfig>(servers.Count);
        foreach (var (name, node) in servers)
        {
            // A non-table entry still yields a record, marked Unparsed, so the server name is not
            // lost.
            result.Add(node is TomlTable server ? ReadServer(name, server) : UnparsedServer(name));
        }
        return result;
    }

    public static IReadOnlyDictionary<string, bool> ReadPluginEnablement(TomlTable root)
    {
        var enabled = new Dictionary<string, bool>(StringComparer.Ordinal);
        var plugins = root.GetTable(PluginsKey);
        if (plugins is null)
            return enabled;

        foreach (var (name, node) in plugins)
        {
            // Plugins without a boolean enabled are left out rather than defaulted to false.
            if (node is TomlTable plugin && plugin.GetBool("enabled") is { } on)
                enabled[name] = on;
        }
        return enabled;
    }

    /// <summary>
    /// Whether the project's config overlay is loaded — Codex's own trust decision, persisted
    /// in its projects table. Null when unstated.
    /// </summary>
    public static bool? ReadTrust(TomlTable root, IEnumerable<string> candidateKeys)
        => ReadTrust(root, candidateKeys, OperatingSystem.IsWindows());

    // ignoreCase is a parameter so the case-insensitive fallback applies only where the
    // filesystem itself ignores case.
    internal static bool? ReadTrust(TomlTable root, IEnumerable<string> candidateKeys, bool ignoreCase)
    {
        var projects = root.GetTable(ProjectsKey);
        if (projects is null)
            return null;

        // The first candidate that has an entry decides, even when that entry yields null; later
        // candidates are not consulted.
        foreach (var candidate in candidateKeys)
        {
            var entry = FindProject(projects, candidate, ignoreCase);
            if (entry is null)
                continue;
            // An entry that is present but not a table ends the search with null.
            if (entry is not TomlTable trust)
                return null;
            return trust.GetString("trust_level") switch
            {
                "trusted" => true,
                "untrusted" => false,
                _ => null
            };
        }
        return null;
    }

    // Exact first, then one OrdinalIgnoreCase scan when case is ignored.
    private static TomlNode? FindProject(TomlTable projects, string candidate, bool ignoreCase)
    {
        // An exact match wins even when case is ignored; otherwise the first case-insensitive
        // match in table order is returned.
        if (projects.TryGet(candidate, out var found))
            return found;
        if (!ignoreCase)
            return null;
        foreach (var (key, value) in projects)
        {
            if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase))
                return value;
        }
        return null;
    }

    private static CodexMcpServerConfig ReadServer(string name, TomlTable server)
    {
        // Any one wrong-typed key marks the whole server Unparsed; checks short-circuit in this
        // order.
        if (!TryOptionalString(server, "command", out var command)
            || !TryOptionalString(server, "url", out var url)
            || !TryOptionalString(server, "bearer_token_env_var", out var bearer)
            || !TryArgumentCount(server, out var argumentCount)
            || !TryStringTableKeys(server, "env", out var envKeys)
            || !TryStringTableKeys(server, "http_headers", out var headers)
            || !TryStringTableKeys(server, "env_http_headers", out var envHeaderValues))
        {
            return UnparsedServer(name);
        }

        bool? enabled = null;
        if (server.TryGet("enabled", out var flag))
        {
            // A string such as "true" is not accepted; enabled must be a TOML boolean.
            if (flag is not TomlBool b)
                return UnparsedServer(name);
            enabled = b.Value;
        }

        // env_http_headers names are headers too; only the names are projected, never the values.
        var headerKeys = (headers ?? [])
            .Concat(envHeaderValues ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        return new CodexMcpServerConfig(
            name, command, argumentCount, url, envKeys ?? [], headerKeys, enabled,
            bearer is not null, envHeaderValues is not null, Unparsed: false);
    }

    private static CodexMcpServerConfig UnparsedServer(string name)
        => new(name, null, 0, null, [], [], null, false, false, Unparsed: true);

    /// <summary>Absent is fine; a present-but-wrong-typed key makes the entry unparsed.</summary>
    private static bool TryOptionalString(TomlTable table, string key, out string? value)
    {
        value = null;
        if (!table.TryGet(key, out var node))
            return true;
        if (node is not TomlString s)
            return false;
        value = s.Value;
        return true;
    }

    private static bool TryArgumentCount(TomlTable table, out int count)
    {
        count = 0;
        if (!table.TryGet("args", out var node))
            return true;
        // One non-string element rejects the whole args array.
        if (node is not TomlArray array || array.Items.Any(item => item is not TomlString))
            return false;
        count = array.Items.Count;
        return true;
    }

    private static bool TryStringTableKeys(TomlTable table, string key, out IReadOnlyList<string>? keys)
    {
        keys = null;
        if (!table.TryGet(key, out var node))
            return true;
        if (node is not TomlTable values)
            return false;
        var names = new List<string>(values.Count);
        foreach (var (entryName, value) in values)
        {
            // Every value must be a string; an empty table yields an empty, non-null list.
            if (value is not TomlString)
                return false;
            names.Add(entryName);
        }
        keys = names;
        return true;
    }
}

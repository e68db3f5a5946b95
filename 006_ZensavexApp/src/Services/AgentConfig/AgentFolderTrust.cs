using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.App.Services.AgentSessions;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// Records that the user trusts a folder Zensavex made for a session, in the agent's own
/// configuration, so the agent does not stop at its "do you trust this folder?" prompt:
/// Claude's <c>projects.&lt;dir&gt;.hasTrustDialogAccepted</c> in its global configuration file,
/// Codex's <c>[projects."&lt;dir&gt;"] trust_level = "trusted"</c> in <c>config.toml</c>.
/// A folder already recorded either way is left alone. Writes are serialised in the process.
/// </summary>
public sealed class AgentFolderTrust
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SeedAsync(string kind, string directory, string? claudeConfigDir, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            switch (kind)
            {
                case "claude":
                    await SeedClaudeAsync(ClaudePaths.GlobalConfigFileFor(claudeConfigDir ?? string.Empty), directory, cancellationToken).ConfigureAwait(false);
                    break;
                case "codex":
                    await SeedCodexAsync(Path.Combine(CodexPaths.Home, "config.toml"), directory, cancellationToken).ConfigureAwait(false);
                    break;
                // Antigravity keeps no trust record this code knows of; its launch needs none.
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static async Task SeedClaudeAsync(string configFile, string directory, CancellationToken cancellationToken)
    {
        JsonObject root;
        if (File.Exists(configFile))
        {
            var text = await File.ReadAllTextAsync(configFile, cancellationToken).ConfigureAwait(false);
            // A file that is not a JSON object is the agent's to repair; it is never overwritten.
            if (JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true }) is not JsonObject parsed)
                return;
            root = parsed;
        }
        else
        {
            root = new JsonObject();
        }

        if (root["projects"] is not JsonObject projects)
        {
            if (root["projects"] is not null) return;
            root["projects"] = projects = new JsonObject();
        }
        if (projects[directory] is not JsonObject project)
        {
            if (projects[directory] is not null) return;
            projects[directory] = project = new JsonObject();
        }
        if (project["hasTrustDialogAccepted"] is JsonValue accepted && accepted.TryGetValue<bool>(out var already) && already)
            return;
        project["hasTrustDialogAccepted"] = true;

        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        await AtomicFile.WriteAllTextAsync(configFile,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
    }

    internal static async Task SeedCodexAsync(string configFile, string directory, CancellationToken cancellationToken)
    {
        var text = File.Exists(configFile)
            ? await File.ReadAllTextAsync(configFile, cancellationToken).ConfigureAwait(false)
            : string.Empty;
        var parsed = TomlSubsetReader.Parse(text);
        // A file this reader cannot parse is left as it is rather than appended to blindly.
        if (!parsed.Succeeded) return;
        // Trusted or untrusted already: the user's own answer stands.
        if (CodexConfigProjection.ReadTrust(parsed.Root!, [directory]) is not null) return;
        if (parsed.Root!.GetTable("projects") is { } projects && projects.TryGet(directory, out _)) return;

        var escaped = directory.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        var separator = text.Length == 0 || text.EndsWith('\n') ? string.Empty : "\n";
        var addition = $"{separator}\n[projects.\"{escaped}\"]\ntrust_level = \"trusted\"\n";
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        await AtomicFile.WriteAllTextAsync(configFile, text + addition, cancellationToken).ConfigureAwait(false);
    }
}

using System.Text.Json;
using Zensavex.App.Services.AgentConfig;
using Zensavex.App.Services.AgentSessions;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

// Written from its callers (WorkspaceDefaultsLoader, the workflow setup analyzers): the launch
// defaults each agent CLI has persisted on its own, so Zensavex's defaults follow the machine.

/// <summary>
/// Reads Claude's <c>settings.json</c> (<c>model</c>, <c>effortLevel</c>, <c>env.ANTHROPIC_MODEL</c>) per
/// profile, the process's own <c>ANTHROPIC_MODEL</c>, and Codex's <c>config.toml</c> (<c>model</c>,
/// <c>model_reasoning_effort</c>). A missing or unreadable file pins nothing.
/// </summary>
public sealed class AgentConfigDefaultsReader
{
    /// <summary>The <c>ANTHROPIC_MODEL</c> Zensavex itself was started with, or empty.</summary>
    public string ProcessEnvModel => Environment.GetEnvironmentVariable("ANTHROPIC_MODEL")?.Trim() ?? "";

    /// <summary>The profile's settings; null or blank <paramref name="configDirectory"/> is the default profile (~/.claude).</summary>
    public async Task<ClaudeDefaultsInfo> ReadClaudeAsync(string? configDirectory, CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(configDirectory)
            ? ClaudePaths.UserSettingsFile
            : ClaudePaths.SettingsFileFor(configDirectory);
        string model = "", effort = "", envModel = "";
        try
        {
            await using var stream = File.OpenRead(path);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                model = StringOf(root, "model");
                effort = StringOf(root, "effortLevel");
                if (root.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object)
                {
                    envModel = StringOf(env, "ANTHROPIC_MODEL");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new ClaudeDefaultsInfo(model, effort)
        {
            ModelEffortLevels = new Dictionary<string, string>(StringComparer.Ordinal),
            EnvModel = envModel,
        };
    }

    /// <summary>Codex's user config (<c>$CODEX_HOME/config.toml</c>), or null when it can't be read.</summary>
    public CodexConfigDefaults? ReadCodex()
    {
        string text;
        try
        {
            text = File.ReadAllText(Path.Combine(CodexPaths.Home, "config.toml"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (TomlSubsetReader.Parse(text).Root is not { } root)
        {
            return null;
        }
        return new CodexConfigDefaults(Blank(root.GetString("model")), Blank(root.GetString("model_reasoning_effort")))
        {
            ModelProviderName = Blank(root.GetString("model_provider")),
        };
    }

    /// <summary>The <c>model</c> opencode's global config names (<c>opencode.json</c>, else <c>opencode.jsonc</c>), or null.</summary>
    public string? ReadOpenCodeModel()
    {
        foreach (var name in new[] { "opencode.json", "opencode.jsonc" })
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(OpenCodePaths.ConfigDirectory(), name)),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                return document.RootElement.ValueKind == JsonValueKind.Object ? Blank(StringOf(document.RootElement, "model")) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        return null;
    }

    private static string StringOf(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : "";

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

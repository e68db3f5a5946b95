/*
 * Reads Claude Code's plugin registry and settings JSON into lookup tables, then decides whether a
 * plugin counts as enabled. ReadInstalls maps each plugin id to its recorded installs, and
 * ReadEnabledPlugins maps ids to explicit true/false flags from one settings file. Both return
 * null when the file is missing, larger than 4 MiB, lacks the expected top-level object or fails
 * to parse, so callers cannot tell these cases apart. IsEnabled then folds several such flag maps,
 * in rising precedence, with the install's scope.
 */
using System.IO;
using Zensavex.Application.Services;
using System.Text.Json;

namespace Zensavex.App.Services.Skills;

// One installation of a plugin, as recorded by Claude Code's registry.
internal sealed record ClaudePluginInstall(
    string Id,
    PluginInstallScope Scope,
    string InstallPath,
    string? ProjectPath,
    string? Version);

internal static class ClaudePluginRegistry
{
    // Bounded read: a file over this size is not scanned.
    private const long MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Keys compare ordinally. A plugin with no usable install is left out, so an empty dictionary
    /// means the file parsed but held nothing usable, which is distinct from null.
    /// </summary>
    public static IReadOnlyDictionary<string, List<ClaudePluginInstall>>? ReadInstalls(
        string registryPath)
    {
        try
        {
            // The size check runs before reading, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(registryPath) || new FileInfo(registryPath).Length > MaxBytes)
                return null;

            // Default options apply here, so comments or trailing commas in the registry make
            // parsing throw and the method return null, unlike the settings reader.
            using var document = JsonDocument.Parse(File.ReadAllText(registryPath));
            if (!document.RootElement.TryGetProperty("plugins", out var plugins)
                || plugins.ValueKind != JsonValueKind.Object)
                return null;

            var installs = new Dictionary<string, List<ClaudePluginInstall>>(StringComparer.Ordinal);
            foreach (var entry in plugins.EnumerateObject())
            {
                var list = new List<ClaudePluginInstall>();
                // Claude records one install per scope, and an older shape holds a bare object.
                var rawInstalls = entry.Value.ValueKind switch
                {
                    JsonValueKind.Object => new List<JsonElement> { entry.Value },
                    JsonValueKind.Array => entry.Value.EnumerateArray().ToList(),
                    _ => new List<JsonElement>(),
                };
                foreach (var raw in rawInstalls)
                {
                    // An element that is not an object, or has no string installPath, is skipped
                    // silently. Other fields are optional: scope falls back to User, and
                    // projectPath and version fall back to null.
                    if (raw.ValueKind != JsonValueKind.Object) continue;
                    if (!raw.TryGetProperty("installPath", out var path)
                        || path.ValueKind != JsonValueKind.String)
                        continue;
                    list.Add(new ClaudePluginInstall(
                        entry.Name,
                        ScopeOf(raw),
                        path.GetString()!,
                        StringOf(raw, "projectPath"),
                        StringOf(raw, "version")));
                }
                // If a plugin id appears twice, a later entry with installs replaces the earlier
                // list, and a later empty one leaves it untouched.
                if (list.Count > 0) installs[entry.Name] = list;
            }
            return installs;
        }
        catch (Exception) { return null; }
    }

    public static IReadOnlyDictionary<string, bool>? ReadEnabledPlugins(string settingsPath)
    {
        try
        {
            if (!File.Exists(settingsPath) || new FileInfo(settingsPath).Length > MaxBytes)
                return null;

            // Settings files may hold comments and trailing commas, so this parse tolerates both.
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath),
                new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
            if (!document.RootElement.TryGetProperty("enabledPlugins", out var enabled)
                || enabled.ValueKind != JsonValueKind.Object)
                return null;

            // With indexer assignment, a duplicated key keeps its last boolean value.
            var result = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var entry in enabled.EnumerateObject())
            {
                // Only true/false count here; any other value is ignored
                // rather than coerced.
                if (entry.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    result[entry.Name] = entry.Value.GetBoolean();
            }
            return result;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A missing or unknown scope string becomes User, which the enablement policy treats as
    /// enabled by default.
    /// </summary>
    private static PluginInstallScope ScopeOf(JsonElement install) =>
        StringOf(install, "scope") switch
        {
            "project" => PluginInstallScope.Project,
            "local" => PluginInstallScope.Local,
            "managed" => PluginInstallScope.Managed,
            _ => PluginInstallScope.User,
        };

    /// <summary>
    /// Gives null for an absent property or a non-string value, so a numeric "version": 2 reads as
    /// null.
    /// </summary>
    private static string? StringOf(JsonElement element, string name) =>
        element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
}

// Later enablement layers override earlier ones; with no layer set, user and
// managed installs default to enabled.
internal static class ClaudePluginEnablementPolicy
{
    /// <summary>
    /// Example: layers [{a:true}, null, {a:false}] give false for "a". With no layer naming "a", a
    /// Project or Local install gives false and a User install gives true.
    /// </summary>
    public static bool IsEnabled(
        string id,
        PluginInstallScope scope,
        IReadOnlyList<IReadOnlyDictionary<string, bool>?> layers)
    {
        bool? effective = null;
        foreach (var layer in layers)
        {
            if (layer is not null && layer.TryGetValue(id, out var value)) effective = value;
        }
        return effective ?? scope is PluginInstallScope.User or PluginInstallScope.Managed;
    }
}

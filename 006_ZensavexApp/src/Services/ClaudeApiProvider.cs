using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Zensavex.App.Services.Telemetry;

namespace Zensavex.App.Services;

/// <summary>
/// Detects which third-party API provider Claude Code is configured for.
/// It reads the environment variables that select such a provider.
/// </summary>
public static class ClaudeApiProvider
{
    /// <summary>
    /// Switches that select a third-party provider when set to a truthy
    /// value, with the provider id to report for each. Order matters only for
    /// environments that set more than one, where this list's order decides.
    /// </summary>
    internal static readonly IReadOnlyList<(string Variable, string ProviderId)> Switches =
    [
        ("CLAUDE_CODE_USE_BEDROCK", "bedrock"),
        ("CLAUDE_CODE_USE_FOUNDRY", "foundry"),
        ("CLAUDE_CODE_USE_ANTHROPIC_AWS", "anthropic_aws"),
        ("CLAUDE_CODE_USE_ANTHROPIC_GOOGLE_CLOUD", "anthropic_google_cloud"),
        ("CLAUDE_CODE_USE_MANTLE", "mantle"),
        ("CLAUDE_CODE_USE_VERTEX", "vertex"),
    ];

    /// <summary>
    /// Whether <paramref name="provider"/> is one of the third-party
    /// providers with their own rule for the one-M context window.
    /// </summary>
    internal static bool HasThirdPartyOneMRule(string provider) =>
        provider is "bedrock" or "vertex" or "foundry";

    /// <summary>
    /// Names the third-party provider <paramref name="layers"/> select. It
    /// returns null when no known switch is set.
    ///
    /// Layers are consulted in order, later layers overriding earlier ones
    /// while the decision itself walks <see cref="Switches"/>.
    /// </summary>
    public static string? Detect(params IReadOnlyDictionary<string, string?>?[] layers)
    {
        // Ordinal keys make variable names case-sensitive. A later layer overwrites an earlier
        // one, even with a null value, which can switch off a provider an earlier layer turned on.
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var layer in layers)
        {
            if (layer is null) continue;
            foreach (var (name, value) in layer)
                values[name] = value;
        }

        // The first truthy switch in Switches order wins, whatever the layer order. For example,
        // BEDROCK=1 in the process layer beats VERTEX=1 in settings.
        foreach (var (variable, provider) in Switches)
        {
            if (values.TryGetValue(variable, out var value) && IsTruthy(value))
                return provider;
        }

        return null;
    }

    /// <summary>
    /// The provider a Claude profile's own settings select (with the process environment under
    /// them); a null location reads the default config folder.
    /// </summary>
    public static string? DetectForProfile(string? location) =>
        Detect(ProcessEnvironment(), SettingsEnvironment(
            location is null ? ClaudePaths.UserSettingsFile : Path.Combine(location, "settings.json")));

    /// <summary>The name a person knows a provider id by; null (no switch set) is Anthropic itself.</summary>
    public static string DisplayName(string? provider) => provider switch
    {
        null => "Anthropic",
        "bedrock" => "Amazon Bedrock",
        "vertex" => "Google Vertex AI",
        "foundry" => "Microsoft Foundry",
        "anthropic_aws" => "Anthropic on AWS",
        "anthropic_google_cloud" => "Anthropic on Google Cloud",
        "mantle" => "Mantle",
        _ => provider,
    };

    /// <summary>
    /// The truthy spellings 1/true/yes/on, trimmed and case-insensitive, so a
    /// value Zensavex wrote ("1") and one the user wrote count as the same switch.
    /// </summary>
    internal static bool IsTruthy(string? value) =>
        value?.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    /// <summary>
    /// This machine's provider. It weighs three layers, later ones
    /// overriding earlier ones: the variables the Zensavex process was launched
    /// with, the login shell's environment when one was given, and the env
    /// block of the user's settings.json.
    /// </summary>
    public static async Task<string?> DetectForThisMachineAsync(LoginShellEnvironment? shell, TimeSpan shellWait, CancellationToken cancellationToken = default)
    {
        IReadOnlyDictionary<string, string?>? shellLayer = null;
        if (shell is not null)
        {
            try
            {
                shell.Start();
                // WhenAny rather than awaiting the read itself: a login
                // shell waiting on stdin or sleeping must not hold up the
                // caller for longer than shellWait.
                await Task.WhenAny(shell.WhenEnvironmentSettledAsync(), Task.Delay(shellWait, cancellationToken)).ConfigureAwait(false);
                // If the wait timed out, this may be a partial environment or null. A null layer
                // is skipped by Detect.
                shellLayer = shell.Environment;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A broken shell must not stop detection.
            }
        }

        return Detect(ProcessEnvironment(), shellLayer, SettingsEnvironment(ClaudePaths.UserSettingsFile));
    }

    /// <summary>
    /// The environment variables this process was launched with.
    /// </summary>
    private static IReadOnlyDictionary<string, string?> ProcessEnvironment()
    {
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        try
        {
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                if (entry.Key is string name) values[name] = entry.Value as string;
        }
        catch (Exception)
        {
            // A broken environment read contributes nothing; the login-shell
            // and settings layers still decide.
        }
        return values;
    }

    /// <summary>
    /// The environment variables the settings.json at <paramref name="path"/>
    /// declares, or null when the file is missing or unreadable.
    /// </summary>
    internal static IReadOnlyDictionary<string, string?>? SettingsEnvironment(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // Comments and trailing commas are accepted, since hand-edited settings files can
            // contain them.
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            return ClaudeTelemetryPolicy.EnvOf(document.RootElement);
        }
        catch (Exception)
        {
            // An unreadable settings file contributes nothing here.
            return null;
        }
    }
}

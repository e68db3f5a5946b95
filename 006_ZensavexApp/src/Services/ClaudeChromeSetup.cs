using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Claude in Chrome's "enabled by default" for an account, read from and written to the account's
/// own global configuration (<c>.claude.json</c> in its config directory, or the user's own for
/// the default account) under <see cref="SettingKey"/>, the value Claude Code's <c>/chrome</c>
/// command keeps.
/// </summary>
public sealed class ClaudeChromeSetup(IChromeBrowser chrome) : IClaudeChromeSetup
{
    internal const string SettingKey = "claudeInChromeDefaultEnabled";

    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool? IsEnabledByDefault(ClaudeProfile profile)
    {
        try
        {
            var file = ClaudePaths.GlobalConfigFileFor(profile.ConfigDirectory ?? string.Empty);
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty(SettingKey, out var value) && value.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public async Task<ClaudeChromeEnableResult> EnableByDefaultAsync(ClaudeProfile profile, CancellationToken cancellationToken = default)
    {
        if (!chrome.IsInstalled || IsEnabledByDefault(profile) == true)
            return new ClaudeChromeEnableResult(ClaudeChromeEnableOutcome.NotAttempted);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var file = ClaudePaths.GlobalConfigFileFor(profile.ConfigDirectory ?? string.Empty);
            JsonObject root;
            if (File.Exists(file))
            {
                if (JsonNode.Parse(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false)) is not JsonObject parsed)
                    return new ClaudeChromeEnableResult(ClaudeChromeEnableOutcome.Failed, "the account's Claude configuration is not a JSON object");
                root = parsed;
            }
            else
            {
                root = new JsonObject();
            }
            root[SettingKey] = true;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await AtomicFile.WriteAllTextAsync(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
            return new ClaudeChromeEnableResult(ClaudeChromeEnableOutcome.Enabled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ClaudeChromeEnableResult(ClaudeChromeEnableOutcome.Failed, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }
}

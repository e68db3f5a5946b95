/*
 * Builds the analyzer choices the workflow editor offers for setup, and saves the pick the user
 * settles on. LoadCoreAsync works inside a fresh DI scope. It reads the remembered settings and
 * the installed engines, lists the Claude profiles and reads each profile's Claude defaults, and
 * reads Codex's config, plus its CLI surface when Codex is the engine to be shown. From these it
 * assembles a choices record and asks that record for the current pick. A failure in any optional
 * source is logged and treated as absent, but cancellation still propagates. RememberAsync writes
 * back the same setting keys that LoadCoreAsync reads.
 */
using System.Collections.Immutable;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>The setup analyzer selection shown and edited by the workflow editor.</summary>
public sealed class WorkflowSetupAnalyzers(
    IServiceScopeFactory scopes,
    IHeadlessModel model,
    ILogger<WorkflowSetupAnalyzers>? logger = null) : ISetupAnalyzerEffort
{
    /// <summary>
    /// Marks the contextual 1M-context model ids, which ClaudeModelRows leaves out of the headline
    /// list.
    /// </summary>
    private const string OneMSuffix = "[1m]";

    /// <summary>The remembered default, whatever it currently resolves to.</summary>
    public const string CliDefault = "CLI default";

    private readonly IServiceScopeFactory _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
    private readonly IHeadlessModel _model = model ?? throw new ArgumentNullException(nameof(model));
    /// <summary>
    /// Without an injected logger, a no-op logger is used, so the warning calls below never need a
    /// null check.
    /// </summary>
    private readonly ILogger _logger = logger ?? NullLogger<WorkflowSetupAnalyzers>.Instance;

    /// <inheritdoc />
    public async Task<SetupAnalyzer> CurrentAsync(CancellationToken ct = default)
        => (await LoadAsync(ct).ConfigureAwait(false)).Current;

    /// <summary>
    /// Passing no active engine means the Codex CLI surface is loaded only when the remembered or
    /// installed engine resolves to "codex".
    /// </summary>
    public Task<WorkflowSetupAnalyzerChoices> LoadAsync(CancellationToken ct = default)
        => Task.Run(() => LoadCoreAsync(ct, null), ct);

    /// <summary>Remembers the `pick <see cref="WorkflowSetupAnalyzerChoices.Current" />` settled on, so
    /// the next workflow defaults to it. <paramref name="modelChosen" /> is whether the analyzer was picked
    /// explicitly; when it wasn't, only the engine and the profile are remembered, never a model snapshotted
    /// as if chosen.</summary>
    public async Task RememberAsync(
        SetupAnalyzer pick,
        bool modelChosen,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pick);

        // The engine key is always written, so a later load sees this engine ahead of the terminal
        // fallback.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["automation.setup.agent"] = pick.Engine,
        };

        // Only the picked engine's keys are written, so the other engine's remembered model
        // survives switching back and forth.
        if (pick.IsClaude)
        {
            // The default profile is stored as an empty string. On load, that empty string does
            // not fall through to the terminal key, Guid.TryParse fails on it, and so no profile
            // is selected.
            settings["automation.setup.claudeProfileId"]
                = pick.ClaudeProfileId?.ToString("D") ?? string.Empty;
            // An empty string clears an earlier model choice. Clean turns it into null on load,
            // which leaves ModelChosen false.
            settings["automation.setup.claudeModel"] = modelChosen ? pick.Model ?? string.Empty : string.Empty;
        }
        else
        {
            settings["automation.setup.codexModel"] = modelChosen ? pick.Model ?? string.Empty : string.Empty;
        }

        // A scope per call lets any scoped settings service be disposed once the write completes.
        using var scope = _scopes.CreateScope();
        var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();

        await settingsService.SetManyAsync(settings, ct).ConfigureAwait(false);
    }

    /// <summary>The label shown for a Claude model id: the catalogue's own label, or else one formatted
    /// from the id.</summary>
    public static string ClaudeModelLabel(string id)
    {
        ArgumentNullException.ThrowIfNull(id);

        // Only exact ordinal id matches count, and header and action rows are never matched.
        var row = AiModels.All.FirstOrDefault(r =>
            string.Equals(r.Id, id, StringComparison.Ordinal) && !r.IsHeader && !r.IsAction);
        // The label falls back from the catalogue label, to ClaudeModelNames.Format, to the raw id
        // itself.
        return row?.ChipLabel ?? ClaudeModelNames.Format(id) ?? id;
    }

    /// <inheritdoc />
    public async Task<string> ReadAsync(SetupAnalyzer analyzer, CancellationToken ct)
        => (await Task.Run(() => LoadCoreAsync(ct, analyzer.Engine), ct).ConfigureAwait(false)).EffortLabel(analyzer);

    /// <summary>
    /// A non-null activeEngine, as passed by ReadAsync, decides whether the Codex surface is
    /// loaded, overriding the engine resolved from settings.
    /// </summary>
    private async Task<WorkflowSetupAnalyzerChoices> LoadCoreAsync(CancellationToken ct, string? activeEngine)
    {
        var installed = _model.InstalledEngines;

        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;
        // The reader is optional. When it is null, no profile settings or Codex config are read
        // and Destination returns null.
        var reader = services.GetService<AgentConfigDefaultsReader>();

        // The settings service is optional, so a missing service is no memory, not a failure.
        IReadOnlyDictionary<string, string> stored = new Dictionary<string, string>();
        try
        {
            if (services.GetService<ISettingsService>() is { } settingsService)
            {
                // The terminal.* keys are fetched as well, because they serve as fallbacks when no
                // automation.setup.* value is remembered.
                stored = await settingsService
                    .GetManyAsync([
                        "automation.setup.agent", "automation.setup.claudeModel", "automation.setup.codexModel", "automation.setup.claudeProfileId", "terminal.harnessKind", "terminal.claudeProfileId"], ct)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup analyzer: the remembered pick could not be read");
        }

        string? Remembered(string key)
            => stored.TryGetValue(key, out var v) ? v : null;

        // A remembered "Codex " becomes "codex". A remembered "opencode" maps to null, so
        // terminal.harnessKind decides instead.
        var engine = Analyzing(Remembered("automation.setup.agent"))
                     ?? Analyzing(Remembered("terminal.harnessKind"));
        // A remembered engine that is not installed is replaced by the first installed engine that
        // is claude or codex. If there is none, engine stays null and no current pick is made.
        if (engine is null || !installed.Contains(engine, StringComparer.Ordinal))
        {
            engine = installed.FirstOrDefault(e => Analyzing(e) is not null);
        }

        // Profiles
        var profiles = ImmutableArray<WorkflowSetupProfileChoice>.Empty;
        Guid? profileId = null;
        IReadOnlyList<Zensavex.Application.Dto.ClaudeProfile> created = Array.Empty<Zensavex.Application.Dto.ClaudeProfile>();
        Zensavex.Application.Dto.ClaudeProfile? defaultProfile = null;
        try
        {
            if (services.GetService<IClaudeProfileService>() is { } profileService)
            {
                created = await profileService.ListAsync(ct).ConfigureAwait(false);
                // The default profile is only looked up when at least one created profile exists,
                // since the profile rows are built only in that case.
                if (created.Count > 0)
                {
                    defaultProfile = await profileService.GetDefaultAsync(ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup analyzer: the Claude profiles could not be read");
            // The list is reset after a failure, so no profile rows are built from a half-read
            // result.
            created = [];
        }

        // Keyed by profile id, with Guid.Empty standing for the default configuration directory.
        var profileSettings = ImmutableDictionary.CreateBuilder<Guid, ClaudeDefaultsInfo>();

        // Besides returning the model, this records each profile's settings that were read
        // successfully into profileSettings.
        async Task<string?> ProfileModelAsync(Guid? id, string? directory)
        {
            var claudeSettings = await ClaudeSettingsAsync(reader, directory, ct).ConfigureAwait(false);
            if (claudeSettings is not null)
            {
                profileSettings[id ?? Guid.Empty] = claudeSettings;
            }

            return Clean(HarnessDefaults.ClaudeModel(claudeSettings, reader?.ProcessEnvModel));
        }

        // The default model is computed even when there are no profiles, because it feeds
        // DefaultClaudeModel regardless.
        var defaultClaudeModel = await ProfileModelAsync(null, null).ConfigureAwait(false);
        if (created.Count > 0)
        {
            // One extra slot holds the default-profile row, which is always first.
            var rows = ImmutableArray.CreateBuilder<WorkflowSetupProfileChoice>(created.Count + 1);
            rows.Add(new WorkflowSetupProfileChoice(
                Id: null,
                Name: (defaultProfile ?? Zensavex.Application.Dto.ClaudeProfile.CreateDefault()).Name,
                Location: "~/.claude",
                Model: defaultClaudeModel));
            foreach (var profile in created)
            {
                // Profiles are read one after another, in the order ListAsync returned them.
                rows.Add(new WorkflowSetupProfileChoice(
                    profile.Id,
                    profile.Name,
                    profile.ConfigDirectory ?? "~/.claude",
                    await ProfileModelAsync(profile.Id, profile.ConfigDirectory).ConfigureAwait(false)));
            }

            profiles = rows.ToImmutable();

            // The automation key is preferred over the terminal key, and a stale id that matches
            // no created profile is ignored.
            if (Guid.TryParse(Remembered("automation.setup.claudeProfileId") ?? Remembered("terminal.claudeProfileId"), out var id)
                && created.Any(p => p.Id == id))
            {
                profileId = id;
            }
        }

        // What Codex's own config pins, and the model list Codex serves, so a Codex row shows the model it
        // will really run. Both are read once, and only when Codex is the analyzer side to be shown.
        CodexCliSurface? surface = null;
        CodexConfigDefaults? codexConfig = null;
        try
        {
            // The Codex config is read whatever the engine, because CodexSettings and Destination
            // both use it.
            codexConfig = reader?.ReadCodex();
            if ((activeEngine ?? engine) == "codex" && services.GetService<CodexCliSurfaceReader>() is { } cliSurface)
            {
                surface = await cliSurface.LoadAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup analyzer: Codex's defaults could not be read");
        }

        // When neither the config nor the surface names a model, Clean yields null.
        var codexModel = Clean(HarnessDefaults.CodexModel(codexConfig?.Model, surface));

        var claudeModels = ClaudeModelRows();
        // Listed models are ordered by priority, and each slug serves as both id and label.
        // CodexCliSurface.Fallback stands in when the surface was not loaded.
        var codexModels = ImmutableArray.ToImmutableArray(
            (surface ?? CodexCliSurface.Fallback).Models
            .Where(m => m.Listed)
            .OrderBy(m => m.Priority)
            .Select(m => new WorkflowSetupModelChoice(m.Slug, m.Slug)));

        // OpenCode is always listed but never offered.
        var agents = ImmutableArray.Create(
            Agent("claude", installed),
            Agent("codex", installed),
            new WorkflowSetupAgentChoice("opencode", "OpenCode", IsOffered: false, "OpenCode history can't be read yet."));

        // Current starts null because Pick needs the assembled choices to resolve the pick.
        var choices = new WorkflowSetupAnalyzerChoices(
            Current: null,
            ModelChosen: false,
            Agents: agents,
            ClaudeModels: claudeModels,
            CodexModels: codexModels,
            ClaudeProfiles: profiles,
            DefaultClaudeModel: defaultClaudeModel,
            DefaultCodexModel: codexModel,
            Destination: null)
        {
            ChosenClaudeModel = Clean(Remembered("automation.setup.claudeModel")),
            ChosenCodexModel = Clean(Remembered("automation.setup.codexModel")),
            ClaudeProfileId = profileId,
            ClaudeSettings = profileSettings.ToImmutable(),
            CodexSettings = codexConfig,
            CodexSurface = surface,
        };

        if (engine is null)
        {
            return choices;
        }

        // Only the remembered model for the resolved engine's side feeds the pick.
        var remembered = Clean(
            Remembered(engine == "codex" ? "automation.setup.codexModel" : "automation.setup.claudeModel"));

        var pick = choices.Pick(engine, profileId, remembered);
        var model = pick.Model;

        // A picked model missing from its list is appended so the editor can show it. A Claude
        // model gets its label; a Codex model uses its id as the label.
        if (model is not null)
        {
            if (pick.IsClaude && claudeModels.All(r => r.Id != model))
            {
                claudeModels = claudeModels.Add(new WorkflowSetupModelChoice(model, ClaudeModelLabel(model)));
            }
            else if (!pick.IsClaude && codexModels.All(r => r.Id != model))
            {
                codexModels = codexModels.Add(new WorkflowSetupModelChoice(model, model));
            }
        }

        // ModelChosen is true only when a remembered model existed for this engine.
        return choices with
        {
            Current = pick,
            ModelChosen = remembered is not null,
            ClaudeModels = claudeModels,
            CodexModels = codexModels,
            Destination = Destination(pick, profiles, reader is not null, codexConfig),
        };
    }

    private async Task<ClaudeDefaultsInfo?> ClaudeSettingsAsync(AgentConfigDefaultsReader? reader, string? configDirectory, CancellationToken ct)
    {
        try
        {
            // With no reader, this returns null without logging anything.
            return reader is null ? null : await reader.ReadClaudeAsync(configDirectory, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup analyzer: a Claude profile's settings could not be read");
            return null;
        }
    }

    /// <summary>The headline models Claude advertises (no contextual `[1m]`), in catalogue order.</summary>
    private static ImmutableArray<WorkflowSetupModelChoice> ClaudeModelRows()
        => AiModels.Headline
            .Where(r => r.Tier == AiModelTier.Headline && r.Id.Length > 0 && !r.Id.EndsWith(OneMSuffix, StringComparison.Ordinal))
            .Select(r => new WorkflowSetupModelChoice(r.Id, r.ChipLabel))
            .ToImmutableArray();

    /// <summary>
    /// An installed engine gets a null Note; one that is not installed gets an explanatory note.
    /// </summary>
    private static WorkflowSetupAgentChoice Agent(string engine, IReadOnlyList<string> installed)
        => installed.Contains(engine, StringComparer.Ordinal)
            ? new WorkflowSetupAgentChoice(engine, SetupTexts.EngineName(engine), IsOffered: true, Note: null!)
            : new WorkflowSetupAgentChoice(engine, SetupTexts.EngineName(engine), IsOffered: false, $"{SetupTexts.EngineName(engine)} isn't installed.");

    /// <summary>The provider the pick will send turns to; `null` when it carries no detail.</summary>
    private string? Destination(
        SetupAnalyzer pick,
        ImmutableArray<WorkflowSetupProfileChoice> profiles,
        bool mayReadConfig,
        CodexConfigDefaults? codex)
    {
        // Without a reader, no config was read, so there is no detail to report.
        if (!mayReadConfig)
        {
            return null;
        }

        try
        {
            if (!pick.IsClaude)
            {
                // For Codex, the provider name comes straight from its config, or null when none
                // was read.
                return codex?.ModelProviderName;
            }

            // The default row has a null Id and so never matches. With no match, DetectForProfile
            // receives null.
            var profile = profiles.FirstOrDefault(p => p.Id is not null && p.Id == pick.ClaudeProfileId);
            return ClaudeApiProvider.DisplayName(ClaudeApiProvider.DetectForProfile(profile?.Location));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup analyzer: the provider could not be detected");
            return null;
        }
    }

    /// <summary>The engine name only for the two this surface drives; any other is ignored, not an error.</summary>
    private static string? Analyzing(string? engine)
        => engine?.Trim().ToLowerInvariant() is "claude" or "codex" ? engine.Trim().ToLowerInvariant() : null;

    /// <summary>
    /// Trims the value and maps empty or whitespace-only input to null, so blank settings count as
    /// not remembered.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

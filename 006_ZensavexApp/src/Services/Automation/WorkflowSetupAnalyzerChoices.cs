using System.Collections.Immutable;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// The choices the setup re-open uses.
/// </summary>
public sealed record WorkflowSetupAnalyzerChoices(
    SetupAnalyzer Current,
    bool ModelChosen,
    ImmutableArray<WorkflowSetupAgentChoice> Agents,
    ImmutableArray<WorkflowSetupModelChoice> ClaudeModels,
    ImmutableArray<WorkflowSetupModelChoice> CodexModels,
    ImmutableArray<WorkflowSetupProfileChoice> ClaudeProfiles,
    string DefaultClaudeModel,
    string DefaultCodexModel,
    string Destination)
{
    /// <summary>The stored agent defaults per Claude profile, to mark the effective effort.</summary>
    internal ImmutableDictionary<Guid, ClaudeDefaultsInfo> ClaudeSettings { get; init; } = ImmutableDictionary<Guid, ClaudeDefaultsInfo>.Empty;

    /// <summary>The stored Codex settings and the local CLI surface, to mark the effective effort.</summary>
    internal CodexConfigDefaults CodexSettings { get; init; } = null!;
    internal CodexCliSurface CodexSurface { get; init; } = null!;

    /// <summary>
    /// The Effort line for an analyzer's engine: the level the agent starts from and where it comes
    /// from, or "CLI default" when neither the agent nor the configured model sets one.
    /// </summary>
    public string EffortLabel(SetupAnalyzer analyzer)
    {
        string? source;
        string effort;

        if (analyzer.IsClaude)
        {
            effort = HarnessDefaults.ClaudeEffort(
                analyzer.Model,
                ClaudeSettings.GetValueOrDefault(analyzer.ClaudeProfileId ?? Guid.Empty),
                AiModels.Catalog,
                out source);
        }
        else
        {
            // CodexSettings is declared non-null but initialized to null!, so the null-conditional
            // keeps a record built without it from throwing here.
            effort = HarnessDefaults.CodexEffort(analyzer.Model, CodexSettings?.Effort, CodexSurface);
            // The effort's origin is inferred by comparison: a level equal to the configured one,
            // ignoring case, is credited to config even when the model default happens to match
            // it.
            source = effort.Length == 0
                ? null
                : string.Equals(effort, CodexSettings?.Effort, StringComparison.OrdinalIgnoreCase)
                    ? "config"
                    : "model default";
        }

        // source, not effort, decides the label: a Claude effort with no source still reads "CLI
        // default", and an empty Codex effort has a null source, so effort[0] is only reached when
        // a source was set.
        return source is null
            ? "Effort: CLI default"
            : $"Effort: {char.ToUpperInvariant(effort[0])}{effort[1..]} ({source})";
    }

    /// <summary>The model the user picked for each engine, null when they kept the default.</summary>
    public string? ChosenClaudeModel { get; init; }
    public string? ChosenCodexModel { get; init; }

    /// <summary>The Claude profile that was chosen, null for the default profile.</summary>
    public Guid? ClaudeProfileId { get; init; }

    /// <summary>
    /// The analyzer for an engine, using the model the user picked for that engine or the engine's
    /// default when they kept it. Any engine other than Codex is treated as Claude.
    /// </summary>
    public SetupAnalyzer Remembered(string engine)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(engine);

        // Only "codex" in any casing selects Codex; every other non-blank name, including a
        // misspelling, gets Claude with the remembered profile.
        return string.Equals(engine, "codex", StringComparison.OrdinalIgnoreCase)
            ? Pick("codex", null, ChosenCodexModel)
            : Pick("claude", ClaudeProfileId, ChosenClaudeModel);
    }

    /// <summary>The analyzer's label in the engine's voice, e.g. "Codex · GPT-5.5".</summary>
    public string Label(SetupAnalyzer analyzer)
    {
        ArgumentNullException.ThrowIfNull(analyzer);

        var parts = new List<string>
        {
            SetupTexts.EngineName(analyzer.Engine),
            ModelLabel(analyzer),
        };

        // The profile part is shown only when profiles are offered, so a setup without profiles
        // reads e.g. "Claude · model" with no trailing segment.
        if (analyzer.IsClaude && !ClaudeProfiles.IsDefaultOrEmpty)
        {
            parts.Add(ProfileName(analyzer.ClaudeProfileId) + " profile");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>A model's label, falling back to the raw id and then the CLI default.</summary>
    public string ModelLabel(SetupAnalyzer analyzer)
    {
        ArgumentNullException.ThrowIfNull(analyzer);

        if (analyzer.Model is not { } id)
        {
            return "CLI default";
        }

        var known = (analyzer.IsClaude ? ClaudeModels : CodexModels)
            .FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));

        // An unknown Codex id is shown raw, while an unknown Claude id goes through the Claude
        // label formatter.
        return known?.Label ?? (analyzer.IsClaude ? WorkflowSetupAnalyzers.ClaudeModelLabel(id) : id);
    }

    /// <summary>A Claude profile's name, with the catch-all matched by its null id.</summary>
    public string ProfileName(Guid? id) =>
        ClaudeProfiles.FirstOrDefault(profile => profile.Id == id)?.Name
        ?? ClaudeProfiles.FirstOrDefault(profile => profile.Id is null)?.Name
        ?? "Default";

    /// <summary>
    /// The analyzer an engine starts from, with the Claude profile the user picked. A null
    /// <paramref name="chosenModel"/> keeps the engine's default; the remembered calls pass
    /// <see cref="ChosenClaudeModel"/>/<see cref="ChosenCodexModel"/> to carry the user's pick.
    /// Any engine other than Codex is treated as Claude.
    /// </summary>
    public SetupAnalyzer Pick(string engine, Guid? profileId, string? chosenModel = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(engine);

        if (string.Equals(engine, "codex", StringComparison.OrdinalIgnoreCase))
        {
            // Codex takes no profile, so any profileId passed in is dropped.
            return new SetupAnalyzer("codex", chosenModel ?? DefaultCodexModel, null);
        }

        // A null profileId matches the catch-all profile whose Id is null; an id not in the list
        // leaves profile null, falling through to DefaultClaudeModel with no profile id.
        var profile = ClaudeProfiles.FirstOrDefault(candidate => candidate.Id == profileId);

        return new SetupAnalyzer("claude", chosenModel ?? profile?.Model ?? DefaultClaudeModel, profile?.Id);
    }
}

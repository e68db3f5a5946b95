/*
 * Backs the analyzer part of the setup panel. It holds fixed display texts, and Apply rebuilds the
 * agent, model and profile choice rows from a choices snapshot and the current pick. Each row
 * calls back into OnPicked, which deselects the other rows in its group and passes the kind and
 * key to the delegate given at construction. The visibility flags, model note and destination
 * sentence change only inside Apply, at the end of each non-null run.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services.AgentSessions;
using Zensavex.App.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Who writes the automation, and the inputs they get.
/// </summary>
public sealed partial class WorkflowSetupAnalyzerViewModel : ObservableObject
{
    public const string Eyebrow = "ANALYZED BY";
    public const string AgentLabel = "Agent";

    public const string AgentNote = "Installed agents only. OpenCode history can't be read yet.";

    public const string ModelLabel = "Model";

    public const string ClaudeModelNote =
        "Opens on the model your Claude Code profile uses. A pick here is remembered for setup only.";
    public const string CodexModelNote =
        "Opens on the model in your Codex config. A pick here is remembered for setup only.";

    public const string ClaudeProfileLabel = "Claude profile";
    public const string CodexProfileLabel = "Profile";

    // Every profile's history is read regardless, so the control picks where the analysing agent is
    // signed in, plus its settings.
    public const string ClaudeProfileNote =
        "Which sign-in and settings Claude Code uses. It doesn't change what Zensavex reads: "
        + "every profile's history goes in.";

    public const string ComputerEyebrow = "ON THIS COMPUTER, ZENSAVEX";
    public const string ThenEyebrow = "THEN";

    public static IReadOnlyList<string> ComputerLines { get; } =
        [
            "Reads the prompt text you sent Claude Code (every profile) and Codex",
            "Counts all available local history and selects a bounded set of redacted examples",
            "Skips Claude Code pastes. Codex saves pasted text inside the prompt, so it can be included",
            "Masks detected secrets and e-mail addresses; one summary, up to 40,000 characters",
        ];

    /// <summary>
    /// Longer locations get no row note; the row's tooltip carries the full path instead.
    /// </summary>
    private const int MaxShownLocation = 24;

    private readonly Func<WorkflowSetupPickKind, string, Task> _pick;

    public WorkflowSetupAnalyzerViewModel(
        Func<WorkflowSetupPickKind, string, Task> pick, IAsyncRelayCommand preview)
    {
        // Both arguments are required; a null throws at construction.
        _pick = pick ?? throw new ArgumentNullException(nameof(pick));
        PreviewCommand = preview ?? throw new ArgumentNullException(nameof(preview));
    }

    /// <summary>
    /// Computed once per instance; falls back to ~/.codex when ShortPath returns null for a blank
    /// home path.
    /// </summary>
    public string CodexHome { get; } = ShortPath(CodexPaths.Home) ?? "~/.codex";

    public ObservableCollection<WorkflowSetupChoiceViewModel> Agents { get; } = [];

    public ObservableCollection<WorkflowSetupChoiceViewModel> Models { get; } = [];

    public ObservableCollection<WorkflowSetupChoiceViewModel> Profiles { get; } = [];

    [ObservableProperty] private string modelNote = ClaudeModelNote;
    [ObservableProperty] private bool showsClaudeProfiles;
    [ObservableProperty] private bool showsCodexProfile;
    [ObservableProperty] private bool showsModels;
    [ObservableProperty] private string effortLabel = "Effort: CLI default";
    /// <summary>
    /// Until Apply runs, the text assumes the Claude engine with no named provider.
    /// </summary>
    [ObservableProperty] private string destinationText = DestinationFor("claude", null);

    public IAsyncRelayCommand PreviewCommand { get; }

    public string CodexProfileLead => "Codex has one sign-in, in ";

    public string CodexProfileTail => ". Nothing to choose.";

    /// <summary>
    /// The analyzer runs with the engine's normal sign-in, through the profile's own settings.
    /// </summary>
    public static string DestinationFor(string engine, string? provider)
    {
        var name = SetupTexts.EngineName(engine);
        // A null provider means the settings name none, so the text says Zensavex names one only when
        // the config does.
        if (provider is null)
            return engine == "codex"
                ? $"{name} sends it through your configured {name} connection, like any prompt you type. "
                  + "Zensavex names a provider here only when your Codex config sets one."
                : $"{name} sends it through your configured {name} connection, like any prompt you type. "
                  + "Zensavex names the provider only when the profile's settings show it, such as Amazon Bedrock.";

        var how = engine == "codex"
            ? ", like any prompt you type: your Codex config sets it."
            : ", like any prompt you type: the profile's settings name it.";
        // Example: engine "codex" with provider "X" yields the engine name, then " sends it
        // through X, like any prompt you type: your Codex config sets it."
        return $"{name} sends it through {provider}{how}";
    }

    internal void Apply(WorkflowSetupAnalyzerChoices? choices, SetupAnalyzer? pick)
    {
        // Clearing first means every Apply, including the reset path, starts from empty rows.
        Agents.Clear();
        Models.Clear();
        Profiles.Clear();

        if (choices is null || pick is null)
        {
            // Reset to base, so recounting with a vanished agent doesn't keep a stale row open.
            ShowsModels = false;
            ShowsClaudeProfiles = false;
            ShowsCodexProfile = false;
            return;
        }

        // Only updated when both inputs are present, so a reset keeps the previous effort label.
        EffortLabel = choices.EffortLabel(pick);

        foreach (var c in choices.Agents)
        {
            // Agents that aren't offered are still listed, but disabled, with their note as the
            // reason.
            Agents.Add(new(WorkflowSetupPickKind.Agent, c.Engine, c.Label,
                isSelected: c.Engine == pick.Engine,
                picked: OnPicked, engine: c.Engine,
                isEnabled: c.IsOffered, reason: c.Note));
        }

        // Only the picked engine's models are listed, and the row whose Id matches pick.Model
        // under ordinal comparison starts selected.
        var models = pick.IsClaude ? choices.ClaudeModels : choices.CodexModels;
        foreach (var m in models)
        {
            Models.Add(new(WorkflowSetupPickKind.Model, m.Id, m.Label,
                string.Equals(m.Id, pick.Model, StringComparison.Ordinal), OnPicked));
        }

        if (pick.IsClaude)
        {
            foreach (var p in choices.ClaudeProfiles)
            {
                // Locations of profiles with an Id are shortened to the ~ form; profiles without
                // one keep the raw location.
                var shown = p.Id is { } ? ShortPath(p.Location) : p.Location;
                // Example: "~/.claude" has 9 characters, so it becomes the note; a 40-character
                // path gives a null note and goes into the tooltip.
                var note = shown is { Length: <= MaxShownLocation } ? shown : null;
                Profiles.Add(new(
                    WorkflowSetupPickKind.Profile, p.Id?.ToString("D") ?? "", p.Name,
                    p.Id == pick.ClaudeProfileId,
                    OnPicked, note, isEnabled: true,
                    tip: note is null ? p.Location : null));
            }
        }

        // Codex gets no profile rows, so its fixed profile line shows whenever the pick isn't
        // Claude.
        ShowsModels = Models.Count > 0;
        ShowsClaudeProfiles = pick.IsClaude && Profiles.Count > 0;
        ShowsCodexProfile = !pick.IsClaude;
        ModelNote = pick.IsClaude ? ClaudeModelNote : CodexModelNote;
        DestinationText = DestinationFor(pick.Engine, choices.Destination);
    }

    private void OnPicked(WorkflowSetupChoiceViewModel picked)
    {
        // Any kind other than Agent or Model is treated as a profile.
        var group = picked.Kind switch
        {
            WorkflowSetupPickKind.Agent => Agents,
            WorkflowSetupPickKind.Model => Models,
            _ => Profiles,
        };
        foreach (var choice in group)
            if (!ReferenceEquals(choice, picked)) choice.SetQuietly(false);
        // The returned task is discarded, so OnPicked returns before the pick has been handled.
        _ = _pick(picked.Kind, picked.Key);
    }

    // `~` is unix spelling, so on Windows the path stays fully qualified.
    internal static string? ShortPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Paths that already start with ~ come back unchanged.
        if (OperatingSystem.IsWindows() || path.StartsWith('~')) return path;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only a strict "home/" prefix is replaced. Example: with home /home/u, the path
        // /home/u/.claude becomes ~/.claude, while /home/u itself is left as is. An empty home
        // leaves every path unchanged.
        return home.Length > 0 && path.StartsWith(home + "/", StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }
}

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The left column of the setup sheet before anything has been asked, and the same column
/// afterwards when there is something to continue. What Zensavex read and sent, and who speaks
/// for it, beside the two ways to begin and what the setup already holds.
/// </summary>
/// <remarks>
/// The card reads the switcher's own choice rather than keeping a second one — changing it
/// here writes the same setting, and the next question's card speaks for whoever the user
/// last chose. Who speaks for the next question is stated here and nowhere on the questions
/// themselves.
/// </remarks>
public sealed partial class WorkflowSetupStartCardViewModel : ViewModelBase
{
    /// <summary>Heading of the suggest card. Exposed so a UI test can assert the card's wording.</summary>
    public const string SuggestTitle = "Suggest a workflow from my history";

    /// <summary>Body of the suggest card.</summary>
    public const string SuggestBody =
        "Choose what you want to improve. Zensavex finds recurring work and suggests ideas "
        + "based on the tools you use. You choose an idea and shape the draft.";

    /// <summary>What the suggestion reads from this computer.</summary>
    public const string ReadsText =
        "All available prompts you sent to Claude Code and Codex on this computer. "
        + "The summary includes redacted examples and counts by project.";

    /// <summary>Button label of the suggest card when a preview exists and may still be shown.</summary>
    public const string SuggestLabel = "Suggest a workflow";

    /// <summary>Button label of the suggest card before a preview has been built.</summary>
    public const string PreviewLabelText = "Preview the summary…";

    /// <summary>Caption under the suggest button.</summary>
    public const string PreviewCaption = "Preview builds it on this computer and sends nothing.";

    /// <summary>Heading of the in-progress card. Exposed so a UI test can assert it.</summary>
    public const string ContinueTitle = "Continue the workflow setup";

    /// <summary>Button label of the in-progress card. Exposed so a UI test can assert it.</summary>
    public const string ContinueLabel = "Continue setup";

    /// <summary>Caption under the continue button.</summary>
    public const string OpenSetupBody = "It stays as it is. Only starting a new setup here replaces it, and Zensavex asks first.";

    /// <summary>The link under the templates when a history is being read.</summary>
    public const string DescribeLead = "Rather describe the routine yourself? Your history isn't read for that.";

    /// <summary>The caption under the templates when nothing of a history is read.</summary>
    public const string NoAgentTemplatesCaption = "Answer the template questions yourself, or preview a history summary to help fill them in.";

    /// <summary>Heading of the card that replaces the analyzer card when no agent is installed. Exposed so a UI test can assert it.</summary>
    public const string NoAgentTitle = "Suggest from my history needs Claude Code or Codex";

    /// <summary>What that card says. Exposed so a UI test can assert it.</summary>
    public const string NoAgentBody =
        "Neither is installed on this computer. Once one is, Zensavex can summarize your prompt "
        + "history and the agent can draft a workflow from it.";

    /// <summary>Heading and caption of the list's last card — an empty workflow.</summary>
    public const string BlankTitle = "Blank workflow";

    /// <summary>See <see cref="BlankTitle"/>.</summary>
    public const string BlankSummary = "Start with a trigger and add steps on the canvas.";

    /// <summary>Label of the analyzer card while the choices have not loaded yet.</summary>
    public const string CheckingAgentsLabel = "Checking your agents…";

    /// <summary>Label of the analyzer card when the switcher holds no choices behind it, so there is no tool and no person to name.</summary>
    public const string AnyAgentLabel = "Your installed agent";

    /// <summary>Most steps previewed on the draft's mini canvas; the rest folds into a +N chip.</summary>
    private const int MaxMiniNodes = 7;

    /// <summary>How long loaded choices count as fresh before they are fetched again.</summary>
    private static readonly TimeSpan ChoicesFreshFor = TimeSpan.FromSeconds(30);

    private readonly AutomationViewModel _owner;
    private readonly IServiceScopeFactory? _scopes;

    /// <summary>Keeps an earlier load from overwriting the result of a later one.</summary>
    private int _loadTicket;

    /// <summary>The load in flight, so an opening card can await it rather than read a half-filled switcher.</summary>
    private Task? _loading;

    /// <summary>When the switcher last held a full set, for the freshness check.</summary>
    private DateTimeOffset _choicesLoadedAt;

    /// <summary>The last pick in flight, so tests can await it.</summary>
    internal Task PendingPick { get; private set; } = Task.CompletedTask;

    /// <summary>When the draft and progress lines were last written, replaced by tests.</summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>The setup's state, or null when none is in progress.</summary>
    private SetupSnapshot? _snapshot;

    /// <summary>
    /// The draft last shown, so a step-by-step refresh that changes nothing about it redraws
    /// nothing. Compared by reference, never equality.
    /// </summary>
    private SetupProposal? _shownProposal;

    /// <summary>See <see cref="_shownProposal"/>: the awaited step that was marked when the draft was last shown.</summary>
    private string? _shownAwaited;

    private bool _draftShown;
    private int _shownSteps;

    /// <summary>Whether a setup is in progress.</summary>
    private bool _inProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuggestMode))]
    [NotifyPropertyChangedFor(nameof(IsInProgressMode))]
    [NotifyPropertyChangedFor(nameof(IsNoAgentMode))]
    [NotifyPropertyChangedFor(nameof(TemplatesHeading))]
    private WorkflowSetupStartCardMode _mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChooser))]
    [NotifyPropertyChangedFor(nameof(AnalyzerLabel))]
    [NotifyPropertyChangedFor(nameof(EffortLabel))]
    [NotifyPropertyChangedFor(nameof(AnalyzerAccessibleName))]
    [NotifyPropertyChangedFor(nameof(SendsText))]
    private WorkflowSetupAnalyzerChoices? _choices;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChooser))]
    [NotifyPropertyChangedFor(nameof(AnalyzerLabel))]
    [NotifyPropertyChangedFor(nameof(EffortLabel))]
    [NotifyPropertyChangedFor(nameof(AnalyzerAccessibleName))]
    [NotifyPropertyChangedFor(nameof(AnalyzerEngine))]
    [NotifyPropertyChangedFor(nameof(AnalyzerBrandBrushKey))]
    [NotifyPropertyChangedFor(nameof(SendsText))]
    private SetupAnalyzer? _analyzer;

    [ObservableProperty]
    private bool _modelChosen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnalyzerLabel))]
    [NotifyPropertyChangedFor(nameof(EffortLabel))]
    [NotifyPropertyChangedFor(nameof(AnalyzerAccessibleName))]
    private bool _hasLoadedChoices;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewLabel))]
    [NotifyPropertyChangedFor(nameof(CanSuggest))]
    private bool _isBuildingPreview;

    [ObservableProperty]
    private bool _isCheckingAgents;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenSetupTitle))]
    private string? _draftName;

    [ObservableProperty]
    private string? _draftCaption;

    [ObservableProperty]
    private string? _bannerCaption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartOverLabel))]
    private bool _hasDraft;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSuggest))]
    private bool _isSetupBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartedText))]
    private string? _startedText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMiniOverflow))]
    private string? _miniOverflow;

    internal WorkflowSetupStartCardViewModel(
        AutomationViewModel owner,
        IServiceScopeFactory? scopes)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _scopes = scopes;
        // Each pick is stored in PendingPick so tests can await the save and reload it starts.
        Chooser = new WorkflowSetupAnalyzerViewModel(
            (kind, key) => PendingPick = PickAsync(kind, key),
            owner.PreviewSummaryCommand);
        Templates = BuildTemplates();
    }

    public WorkflowSetupAnalyzerViewModel Chooser { get; }

    /// <summary>Raised when the analyzer label is clicked; the switcher's handler anchors and opens the chooser.</summary>
    public event EventHandler? ChooserRequested;

    /// <summary>The trigger service of the draft's first input step, shown on the mini canvas.</summary>
    [ObservableProperty]
    private WorkflowTriggerService _draftTrigger = WorkflowTriggerPresentation.Zensavex;

    /// <summary>The draft's steps, trigger first, as shown on the mini canvas.</summary>
    public ObservableCollection<WorkflowSetupMiniNodeViewModel> MiniNodes { get; } = [];

    /// <summary>The in-progress card's body, saying what the setup is waiting for.</summary>
    [ObservableProperty]
    private string _continueBody = string.Empty;

    public IReadOnlyList<WorkflowSetupTemplateCardViewModel> Templates { get; }

    public bool IsSuggestMode => Mode == WorkflowSetupStartCardMode.Suggest;

    public bool IsInProgressMode => Mode == WorkflowSetupStartCardMode.InProgress;

    public bool IsNoAgentMode => Mode == WorkflowSetupStartCardMode.NoAgent;

    /// <summary>The templates' section label: how the user starts rather than what comes first.</summary>
    public string TemplatesHeading => IsNoAgentMode ? "START FROM" : "OR START FROM";

    /// <summary>False until the switcher has built a model and folders to speak for.</summary>
    public bool HasChooser => Choices is not null && Analyzer is not null;

    public string AnalyzerLabel
    {
        get
        {
            // Both are needed, because the label comes from the loaded choices applied to the
            // current analyzer.
            if (Analyzer is not { } analyzer || Choices is not { } choices)
            {
                // Before the choices have loaded the card says it is checking; once loaded
                // without an analyzer, it keeps the generic name.
                return HasLoadedChoices ? AnyAgentLabel : CheckingAgentsLabel;
            }

            return choices.Label(analyzer);
        }
    }

    /// <summary>The analyzer's effort setting, shown on its selector.</summary>
    public string EffortLabel
        => Analyzer is { } analyzer && Choices is { } choices ? choices.EffortLabel(analyzer) : "Effort: CLI default";

    /// <summary>
    /// The " · " separators are turned into commas so a screen reader speaks the label as a list.
    /// </summary>
    public string AnalyzerAccessibleName =>
        "Change who analyzes the summary: " + AnalyzerLabel.Replace(" · ", ", ", StringComparison.Ordinal);

    /// <summary>The engine of the chosen analyzer, or null when there is none.</summary>
    public string? AnalyzerEngine => Analyzer?.Engine;

    /// <summary>The resource key of the analyzer's brand brush.</summary>
    public string? AnalyzerBrandBrushKey => Analyzer?.Engine switch
    {
        "codex" => "BrandCodexBrush",
        _ => "BrandClaudeBrush",
    };

    /// <summary>The caption under the analyzer card. The masked line and the destination are what redaction protects.</summary>
    public string SendsText
    {
        get
        {
            if (Analyzer is not { } analyzer)
            {
                // Without an analyzer the caption names no tool.
                return "A summary with detected secrets masked. Your agent sends it through its "
                    + "configured connection, the same way it sends your own prompts.";
            }

            string name = SetupTexts.EngineName(analyzer.Engine);
            // With no destination in the choices, the caption names the tool's configured
            // connection instead.
            if (Choices?.Destination is not { } destination)
            {
                return "A summary with detected secrets masked. " + name + " sends it through "
                    + "your configured " + name + " connection, the same way it sends your own prompts.";
            }

            return "A summary with detected secrets masked. " + name + " sends it through " + destination + ", "
                + "the same way it sends your own prompts.";
        }
    }

    public string PreviewLabel => IsBuildingPreview ? "Building the summary…" : PreviewLabelText;

    /// <summary>
    /// True when the suggest card may suggest: no setup is busy and no preview is being built.
    /// </summary>
    public bool CanSuggest => !IsSetupBusy && !IsBuildingPreview;

    public bool HasMiniOverflow => MiniOverflow is not null;

    public bool HasStartedText => StartedText is not null;

    public string StartOverLabel => HasDraft ? "Start over…" : "Start over";

    /// <summary>The heading above the fresh card's steps and the open-setup banner's sentence.</summary>
    public string OpenSetupTitle =>
        DraftName is null ? "Your setup is still open" : "Your setup “" + DraftName + "” is still open";

    public IAsyncRelayCommand SuggestCommand => _owner.SuggestFromCardCommand;

    public IAsyncRelayCommand PreviewCommand => _owner.PreviewSummaryCommand;

    public IRelayCommand ContinueCommand => _owner.ContinueSetupCommand;

    public IAsyncRelayCommand StartOverCommand => _owner.StartOverSetupCommand;

    public IAsyncRelayCommand DescribeCommand => _owner.DescribeItCommand;

    /// <summary>
    /// Begins a setup: the blank list card starts an empty workflow, a named one that workflow
    /// through its library path.
    /// </summary>
    [RelayCommand]
    private Task ChooseTemplateAsync(WorkflowSetupTemplateCardViewModel? card) => card switch
    {
        null => Task.CompletedTask,
        { IsBlank: true } => _owner.Library.CreateBlankCommand.ExecuteAsync(null),
        _ => _owner.StartNamedTemplateAsync(card.TemplateId!, card.Title),
    };

    /// <summary>No agent was installed when this card was opened; a fresh check runs afresh.</summary>
    [RelayCommand]
    private async Task CheckAgainAsync()
    {
        // A second click while a check runs is ignored rather than starting another load.
        if (IsCheckingAgents)
        {
            return;
        }

        IsCheckingAgents = true;
        try
        {
            await LoadChoicesAsync();
        }
        finally
        {
            // The flag is cleared in finally so a failing load does not leave the button stuck on
            // checking.
            IsCheckingAgents = false;
        }
    }

    /// <summary>Opens the CLI's own install page — the same page the agent inputs open for a missing CLI.</summary>
    [RelayCommand]
    private async Task OpenInstallPageAsync(string? engine)
    {
        string? url = AgentInstallHints.DocsUrlFor(engine);
        // With no install page for this engine, or no services to open one, the command does
        // nothing.
        if (url is null || _scopes is null)
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch (Exception)
        {
            // Any failure to open the browser becomes a dialog rather than an exception out of the
            // command.
            await ShowErrorAsync("Couldn't open the page", "Zensavex could not open the page in your browser.");
        }
    }

    /// <summary>
    /// Starts loading the analyzer choices and returns that load, remembering it so a later
    /// caller can await the same one.
    /// </summary>
    public Task LoadChoicesAsync()
    {
        // The task is stored before it is returned so EnsureChoicesAsync can hand the same load to
        // any caller that arrives while it runs.
        return _loading = LoadCoreAsync();
    }

    /// <summary>
    /// Makes sure the switcher's choices are loaded before anything is chosen from them: a
    /// load already in flight is awaited, one that fetched within <see cref="ChoicesFreshFor"/>
    /// is neither awaited nor fetched, otherwise a fresh load runs now.
    /// </summary>
    public Task EnsureChoicesAsync()
    {
        // Returning the load already in flight keeps an opening card from reading a half-filled
        // switcher and from starting a second load that would take the ticket from the first.
        if (_loading is { IsCompleted: false } loading)
        {
            return loading;
        }

        // Example: choices loaded 20 seconds ago count as fresh and nothing is fetched; at 30
        // seconds or later, or if no load has ever finished, a new load runs.
        return HasLoadedChoices && Clock.GetUtcNow() - _choicesLoadedAt < ChoicesFreshFor
            ? Task.CompletedTask
            : LoadChoicesAsync();
    }

    private async Task LoadCoreAsync()
    {
        // Each call takes a new ticket; only the call still holding the latest ticket may write
        // the card, so a slow earlier load that finishes last is dropped rather than showing older
        // choices.
        int ticket = ++_loadTicket;
        WorkflowSetupAnalyzerChoices? loaded = null;
        if (_scopes is not null)
        {
            try
            {
                using IServiceScope scope = _scopes.CreateScope();
                WorkflowSetupAnalyzers? analyzers = scope.ServiceProvider.GetService<WorkflowSetupAnalyzers>();
                if (analyzers is not null)
                {
                    loaded = await analyzers.LoadAsync();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed load is treated like having no analyzers at all: the card still marks
                // itself loaded and falls back to the generic label or the no-agent card instead
                // of staying on "checking".
                loaded = null;
            }
        }

        // A load overtaken by a later one leaves the card to that later load.
        if (ticket != _loadTicket)
        {
            return;
        }

        // The load time is stamped even when nothing loaded, so EnsureChoicesAsync will not fetch
        // again within ChoicesFreshFor after a failure either.
        _choicesLoadedAt = Clock.GetUtcNow();
        Choices = loaded;
        ModelChosen = loaded?.ModelChosen ?? false;
        // The chooser is filled before Analyzer is set, so the switcher already holds the new
        // entries when the label and caption recompute from Analyzer.
        Chooser.Apply(loaded, loaded?.Current);
        Analyzer = loaded?.Current;
        // Set last so the "checking" label only gives way once Choices and Analyzer hold this
        // load's result.
        HasLoadedChoices = true;
        // Mode depends on HasLoadedChoices and Choices, so it must be recomputed after every load,
        // not only when a snapshot arrives.
        Refresh();
    }

    /// <summary>
    /// Chooses one of the switcher's entries for the next setup and remembers it. A pick is
    /// awaited, so the caption under the label changes when the remembering has been saved —
    /// the click reads at once, the caption catches up.
    /// </summary>
    internal async Task PickAsync(WorkflowSetupPickKind kind, string? key)
    {
        // A pick needs loaded choices and a current analyzer to compare against; before the first
        // load, or with no services, a click does nothing and reloads nothing.
        if (Choices is not { } choices || Analyzer is not { } analyzer || _scopes is null)
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            IServiceProvider provider = scope.ServiceProvider;
            switch (kind)
            {
                case WorkflowSetupPickKind.Agent:
                    // A turned-off harness is not pickable; the row says why rather than
                    // forcing its setting on, so a stale key no-ops like a model or folder pick.
                    if (key == analyzer.Engine
                        || !choices.Agents.Any(a => a.Engine == key && a.IsOffered))
                    {
                        return;
                    }

                    // The agent pick is stored as a setting; the reload below reads it back.
                    await provider.GetRequiredService<ISettingsService>()
                        .SetAsync("automation.setup.agent", key);
                    break;

                case WorkflowSetupPickKind.Model:
                    // The same model under an ordinal comparison is no change and returns without
                    // saving or reloading.
                    if (string.Equals(key, analyzer.Model, StringComparison.Ordinal)
                        || provider.GetService<WorkflowSetupAnalyzers>() is not { } analyzers)
                    {
                        return;
                    }

                    // The new model is shown at once; RememberAsync saves it afterwards, and the
                    // reload below replaces it with whatever was saved.
                    SetupAnalyzer picked = analyzer with { Model = key };
                    Analyzer = picked;
                    // Marked chosen so a later folder pick carries this model instead of resetting
                    // it.
                    ModelChosen = true;
                    await analyzers.RememberAsync(picked, modelChosen: true);
                    break;

                default:
                    // A key that is not a Guid reads as no folder, the same as a null key.
                    Guid? folder = key is not null && Guid.TryParse(key, out Guid parsed) ? parsed : null;
                    // Folder picks only apply to Claude analyzers, and picking the folder already
                    // in use is no change.
                    if (!analyzer.IsClaude || folder == analyzer.ClaudeProfileId
                        || provider.GetService<WorkflowSetupAnalyzers>() is not { } next)
                    {
                        return;
                    }

                    // A folder pick keeps the model only when one was chosen.
                    SetupAnalyzer moved = choices.Pick(
                        "claude",
                        folder,
                        ModelChosen ? analyzer.Model : null);
                    Analyzer = moved;
                    // The stickiness of the saved model follows ModelChosen, so a model that was
                    // never picked by hand is not pinned by moving folders.
                    await next.RememberAsync(moved, ModelChosen);
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed save shows an error but still falls through to the reload, so the card
            // snaps back to what is actually stored.
            await ShowErrorAsync(
                "Couldn't remember the choice",
                "Zensavex could not save who analyzes your history. The next setup opens on the choice it had.");
        }

        // Every pick that got past its checks ends with a reload; that reload is what shows an
        // agent pick, since the agent branch only writes the setting.
        await LoadChoicesAsync();
    }

    /// <summary>The analyzer label was clicked: hand the switcher to the presenter to anchor and open.</summary>
    internal void RequestChooser() => ChooserRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Called by the switcher with the setup's latest state, idle or in progress alike.</summary>
    internal void Apply(SetupSnapshot? snapshot)
    {
        _snapshot = snapshot;
        // An idle snapshot is kept for its busy flag, but the draft, captions and started line
        // appear only while the setup is in progress.
        _inProgress = snapshot is not null && WorkflowSetupViewModel.IsInProgress(snapshot);
        Refresh();
    }

    private void Refresh()
    {
        SetupSnapshot? snapshot = _snapshot;
        // Outside an in-progress setup the draft is passed as null, which clears the mini canvas
        // even if the snapshot still holds a proposal.
        SetupProposal? draft = _inProgress ? snapshot?.Proposal : null;

        IsSetupBusy = snapshot?.IsBusy == true;
        HasDraft = draft is not null;
        DraftName = draft is null || string.IsNullOrWhiteSpace(draft.Name)
            ? null
            : draft.Name.Trim();

        // The top step mark's target, so the glow marks the step the assistant asked about.
        int steps = ShowDraft(draft, snapshot?.Question?.Decides?.NodeId);
        DraftCaption = _inProgress && snapshot is not null ? Caption(snapshot, steps) : null;
        BannerCaption = _inProgress && snapshot is not null
            ? WorkflowLibraryViewModel.SetupCaption(
                DraftName,
                snapshot.Question is not null,
                AnalyzerLabelOf(snapshot.Analyzer))
            : null;
        ContinueBody = _inProgress && snapshot is not null ? BodyFor(snapshot) : string.Empty;

        // StartedLine reads the same Clock as the freshness check, so a test that holds the clock
        // still gets a still line.
        StartedText = _inProgress ? StartedLine(snapshot?.StartedAt, Clock) : null;

        // In progress wins over everything; NoAgent needs both a finished load and a loaded set
        // whose Current is null, so a failed load (Choices null) still shows the suggest card.
        Mode = _inProgress
            ? WorkflowSetupStartCardMode.InProgress
            // The no-agent card shows only once loaded choices hold no current analyzer.
            : HasLoadedChoices && Choices is { Current: null }
                ? WorkflowSetupStartCardMode.NoAgent
                : WorkflowSetupStartCardMode.Suggest;
    }

    /// <summary>
    /// Writes the draft and its mini canvas, treating an unchanged draft as nothing changed.
    /// Returns the step count so the top of the wizard says the same number.
    /// </summary>
    private int ShowDraft(SetupProposal? proposal, string? awaited)
    {
        // A refresh with the same proposal instance and the same awaited step returns the cached
        // count without clearing MiniNodes, so repeated snapshots do not redraw the canvas. A
        // proposal equal by value but a new instance still redraws.
        if (_draftShown && ReferenceEquals(proposal, _shownProposal)
            && string.Equals(awaited, _shownAwaited, StringComparison.Ordinal))
        {
            return _shownSteps;
        }

        // The cache is updated before parsing, so a draft that fails to parse is also remembered
        // and returns 0 on the next unchanged refresh.
        _draftShown = true;
        _shownProposal = proposal;
        _shownAwaited = awaited;

        // Everything shown is reset first, so a null or unparsable draft leaves an empty canvas
        // with the default trigger and no overflow chip.
        MiniNodes.Clear();
        MiniOverflow = null;
        DraftTrigger = WorkflowTriggerPresentation.Zensavex;
        _shownSteps = 0;

        if (proposal is null || WorkflowDocuments.Parse(proposal.Yaml).Document is not { } document)
        {
            return 0;
        }

        WorkflowGraph graph = document.Graph;
        IReadOnlyList<WorkflowStageRowViewModel> stages = WorkflowStageRowViewModel.For(graph, null, null);
        // The count covers every stage, not only those drawn, so the caption says the full number
        // even when the canvas folds some away.
        _shownSteps = stages.Count;

        if (graph.Nodes.FirstOrDefault(n => n.Type == WorkflowNodeType.Trigger) is { } trigger)
        {
            DraftTrigger = WorkflowTriggerPresentation.ServiceFor(trigger.GetText("event"));
        }

        // Example: 10 stages draw the first 7 nodes and an overflow chip reading "+3".
        foreach (WorkflowStageRowViewModel stage in stages.Take(MaxMiniNodes))
        {
            WorkflowNode? node = graph.FindNode(stage.NodeId);
            WorkflowTriggerService? service = node is { Type: WorkflowNodeType.Trigger }
                ? WorkflowTriggerPresentation.ServiceFor(node.GetText("event"))
                : null;
            MiniNodes.Add(new WorkflowSetupMiniNodeViewModel(
                stage.AccentKey,
                stage.Icon,
                service,
                awaited is not null && string.Equals(stage.NodeId, awaited, StringComparison.Ordinal),
                MiniNodes.Count == 0));
        }

        if (stages.Count > MaxMiniNodes)
        {
            MiniOverflow = "+" + (stages.Count - MaxMiniNodes).ToString(CultureInfo.InvariantCulture);
        }

        return _shownSteps;
    }

    private string? Caption(SetupSnapshot snapshot, int steps)
    {
        // The header's caption meaning, same counting, in this card's own style.
        var parts = new List<string>(capacity: 3);
        // A proposal whose stages count 0, or that failed to parse, adds no step count rather than
        // "0 steps".
        if (snapshot.Proposal is not null && steps > 0)
        {
            parts.Add(steps == 1 ? "1 step" : steps.ToString(CultureInfo.InvariantCulture) + " steps");
        }

        if (snapshot.Question is not null)
        {
            parts.Add("1 open question");
        }

        if (AnalyzerLabelOf(snapshot.Analyzer) is { } analyzer)
        {
            parts.Add(analyzer);
        }

        // Parts left out do not leave stray separators; with no draft, question or analyzer the
        // caption is an empty string, not null.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The switcher's label for the setup's analyzer, <c>model · folder</c> as the switcher
    /// writes it. Without loaded choices, only an entry Zensavex recognises by its tool is named.
    /// </summary>
    private string? AnalyzerLabelOf(SetupAnalyzer? analyzer)
        => analyzer is null ? null : Choices?.Label(analyzer) ?? SetupTexts.EngineName(analyzer.Engine);

    /// <summary>
    /// The in-progress card's body: whether there is a draft yet and whether a question
    /// awaits an answer.
    /// </summary>
    private static string BodyFor(SetupSnapshot snapshot)
    {
        bool hasDraft = snapshot.Proposal is not null;
        bool hasQuestion = snapshot.Question is not null;

        return (hasDraft, hasQuestion) switch
        {
            (true, true) => "Your draft is waiting for one answer. It stays until you save it or "
                + "start over — Zensavex asks before anything replaces it.",
            (true, false) =>
                "Your draft is ready to check and save. It stays until you save it or start over "
                + "— Zensavex asks before anything replaces it.",
            (false, true) => "The assistant is waiting for your answer. There's no draft yet.",
            (false, false) => "Your setup has no draft yet. Continue where you left off, or start over.",
        };
    }

    /// <summary>
    /// The card's "Started today at 09:12" line, or null when the state lost the time. On
    /// the presentation clock, so a UI test holding it still reads a still line.
    /// </summary>
    internal static string? StartedLine(DateTimeOffset? at, TimeProvider clock)
    {
        if (at is not { } started)
        {
            return null;
        }

        TimeZoneInfo zone = clock.LocalTimeZone;
        DateTimeOffset local = TimeZoneInfo.ConvertTime(started, zone);
        // "Today" is taken from the clock's own time zone, so the line changes at local midnight
        // and not at UTC midnight.
        DateTime today = TimeZoneInfo.ConvertTime(clock.GetUtcNow(), zone).Date;
        // The invariant culture keeps the 24-hour time and month abbreviations the same on every
        // system.
        string time = local.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (local.Date == today)
        {
            return "Started today at " + time;
        }

        // Example: a setup started at 23:50 yesterday local time reads "Started yesterday at
        // 23:50"; one from two days back reads "Started 3 Mar at 23:50", and the year is added
        // only when it differs.
        if (local.Date == today.AddDays(-1))
        {
            return "Started yesterday at " + time;
        }

        string date = local.Year == today.Year
            ? local.ToString("d MMM", CultureInfo.InvariantCulture)
            : local.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        return "Started " + date + " at " + time;
    }

    private static IReadOnlyList<WorkflowSetupTemplateCardViewModel> BuildTemplates()
    {
        var all = new List<WorkflowSetupTemplateCardViewModel>();
        foreach (WorkflowBuiltInTemplate template in WorkflowBuiltInTemplates.All)
        {
            // What the template answers by: its trigger's service, or the trigger panel's
            // manual mark when it has none.
            WorkflowTriggerService service = WorkflowTriggerPresentation.ServiceFor(template.TriggerEvent);
            all.Add(new WorkflowSetupTemplateCardViewModel(template.Id, template.Name, template.Summary, service));
        }

        // The list's last card: an empty workflow.
        all.Add(new WorkflowSetupTemplateCardViewModel(null, BlankTitle, BlankSummary, WorkflowTriggerPresentation.None));
        return all;
    }

    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // Without services or a dialog service, the message goes to ErrorMessage instead of a
            // dialog.
            if (_scopes is not null)
            {
                using IServiceScope scope = _scopes.CreateScope();
                IDialogService? dialogs = scope.ServiceProvider.GetService<IDialogService>();
                if (dialogs is not null)
                {
                    await dialogs.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                    return;
                }
            }

            ErrorMessage = message;
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }
}

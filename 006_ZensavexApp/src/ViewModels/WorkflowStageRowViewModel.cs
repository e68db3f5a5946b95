using CommunityToolkit.Mvvm.ComponentModel;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Setup;

using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One visible stage in the job sheet's <b>Workflow</b> tab as it is configured — a row of the timeline.
/// </summary>
/// <remarks>
/// <para>Everything is DTO-in and display-out:
/// <list type="bullet">
/// <item>a stage is one card — the icon, a spec line beneath it, and the detail beneath that;</item>
/// <item>its outcomes are the labelled exits it may take; a decision's are the answers to its question;</item>
/// <item>its entry notes and its returns are drawn beside the outcomes;</item>
/// <item>a stage the graph's configuration touched carries <see cref="ChangeTag"/>.</item>
/// </list>
/// The viewmodel reports what each stage is in graph vocabulary; <see cref="WorkflowStageOutcomeViewModel"/> keeps the outcome presentation details, and the
/// card's automation name says the whole step in one sentence (<see cref="AccessibleName"/>).</para>
/// </remarks>
public sealed partial class WorkflowStageRowViewModel : ObservableObject
{
    /// <summary>The tag on every row the graph's configuration changed.</summary>
    public const string ChangedTag = "Changed";

    /// <summary>The tag a decision's row carries once the human has answered its question.</summary>
    public const string YourAnswerTag = "Your answer";

    /// <summary>
    /// Also the split point in TriggerDetail, so a readable event text that contains this separator
    /// is cut at its first occurrence.
    /// </summary>
    private const string Separator = " · ";

    /// <summary>True while this row's own question is the question the job is on: <see cref="WorkflowStageOutcomeViewModel.IsYourAnswer"/> is "Your
    /// answer" by name, and this is what places the awaiting tag — only on the open question's row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private bool isDeciding;

    /// <summary>
    /// number is the one-based position; stagesAbove holds the node ids of rows already placed
    /// above this one, and only those give a back outcome a loop.
    /// </summary>
    public WorkflowStageRowViewModel(WorkflowStage stage, WorkflowNode node, int number, bool isChanged, SetupDecision? answered = null, IReadOnlySet<string>? stagesAbove = null, string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(node);

        Stage = stage;
        WorkflowNodeLook look = WorkflowNodePresentation.For(node);

        Number = number.ToString(CultureInfo.InvariantCulture);
        AccentKey = look.AccentKey;
        Icon = look.Icon;
        TypeLine = look.TypeLine;
        TypeWord = TypeWordOf(node);
        // A supplied detail wins even over a stage type that would otherwise have none, which is
        // how an end row gets its decision exit.
        Detail = detail ?? DetailOf(node);
        // A trigger stage draws the trigger's own service tile; everything else draws the lucide icon.
        TileService = node.Type == WorkflowNodeType.Trigger ? WorkflowTriggerPresentation.ServiceFor(node.GetText("event")) : null;
        // An agent stage draws its harness's mark instead of the lucide icon; a tile wins when a stage carries both.
        HarnessKind = TileService is null ? look.HarnessKind : null;

        EntryNotes = stage.EntryNotes;
        // An unlabelled return reads "Back to X" with a capital, a labelled one "Label → back to
        // X".
        Returns = stage.Returns.Select(r => r.Label is { } label ? label + " → back to " + r.ToName : "Back to " + r.ToName).ToImmutableArray();

        IsChanged = isChanged;
        // deciding covers folded nodes, while the answer mark below matches only the stage's own
        // node id, so a row that folds the answered node counts as deciding without marking any
        // outcome.
        bool deciding = answered is not null && Names(answered.NodeId);

        List<WorkflowStageOutcomeViewModel> outcomes = [];
        outcomes.AddRange(stage.Outcomes.Select(o => new WorkflowStageOutcomeViewModel(
            o,
            hasLoop: o.ToNodeId is { } toNodeId && stagesAbove?.Contains(toNodeId) == true,
            isYourAnswer: answered?.Exit is { } exit && string.Equals(answered.NodeId, stage.NodeId, StringComparison.Ordinal) && o.IsNamedBy(exit))));
        Outcomes = outcomes;

        // An answered decision's own row says "Your answer"; a changed row the answer does not name says Changed.
        ChangeTag = deciding && Outcomes.Any(o => o.IsYourAnswer) ? YourAnswerTag : deciding || !isChanged ? null : ChangedTag;
    }

    /// <summary>The stage this row shows.</summary>
    public WorkflowStage Stage { get; }

    /// <summary>Its graph node identity.</summary>
    public string NodeId => Stage.NodeId;

    /// <summary>Its graph name.</summary>
    public string Name => Stage.Name;

    /// <summary>The one-based position the timeline shows beside the icon.</summary>
    public string Number { get; }

    /// <summary>The type key the card resolves to the type's theme accent.</summary>
    public string AccentKey { get; }

    /// <summary>The card's lucide icon.</summary>
    public LucideIconKind Icon { get; }

    /// <summary>The card's spec line.</summary>
    public string TypeLine { get; }

    /// <summary>The capitalised type word on the card's type line — TRIGGER, AI AGENT, ACTION — and in the automation name.</summary>
    public string TypeWord { get; }

    /// <summary>The stage's single detail line, or <c>null</c> while the stage has none: the trigger's event plus its scope, the agent's harness and model or
    /// effort, the action's service and operation, an end's decision and exit.</summary>
    public string? Detail { get; }

    /// <summary>True while the stage has a detail line the card draws beneath the type line.</summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>The detail line with its leading separator, or empty when there is none.</summary>
    public string DetailSuffix => HasDetail
        ? Separator + Detail
        : string.Empty;

    /// <summary>True while the card states its own type; a decision with outcomes lets them say it instead.</summary>
    public bool ShowsTypeLine => !IsDecision || !HasOutcomes;

    /// <summary>The service identity when this stage is a service trigger — drawn as that service's logo in the icon's place — or <c>null</c>.</summary>
    public WorkflowTriggerService? TileService { get; }

    /// <summary>The harness identity when this stage is an agent whose harness has its own mark, or <c>null</c>.</summary>
    public string? HarnessKind { get; }

    /// <summary>True when the card draws a service trigger's own logo.</summary>
    public bool HasServiceTile => TileService is not null;
    /// <summary>True when the tile's service carries a glyph.</summary>
    public bool HasServiceGlyph => TileService is { HasGlyph: true };
    /// <summary>True when the tile's service carries an icon.</summary>
    public bool HasServiceIcon => TileService is { HasIcon: true };
    /// <summary>True when the card draws an agent stage's harness mark.</summary>
    public bool HasHarnessMark => HarnessKind is not null;
    /// <summary>True when the card draws the stage type's lucide icon — a stage that carries neither a service tile nor a harness mark.</summary>
    public bool HasPlainIcon => TileService is null && HarnessKind is null;

    /// <summary>True when the stage decides a path.</summary>
    public bool IsDecision => Stage.IsDecision;

    /// <summary>The card's outcomes, one labelled exit per row — for a decision, the question's choices.</summary>
    public IReadOnlyList<WorkflowStageOutcomeViewModel> Outcomes { get; }

    /// <summary>True while the stage has at least one outcome.</summary>
    public bool HasOutcomes => Outcomes.Count > 0;

    /// <summary>The notes the stage leaves behind as it runs.</summary>
    public ImmutableArray<string> EntryNotes { get; }

    /// <summary>True while the stage leaves a written note behind.</summary>
    public bool HasEntryNotes => !EntryNotes.IsDefaultOrEmpty;

    /// <summary>The ways the stage leads back to an earlier one, as the card draws them.</summary>
    public ImmutableArray<string> Returns { get; }

    /// <summary>True while the stage has a way back.</summary>
    public bool HasReturns => !Returns.IsDefaultOrEmpty;

    /// <summary>True while the stage leaves a written note or has a way back.</summary>
    public bool HasNotes => HasEntryNotes || HasReturns;

    /// <summary>Whether the graph's configuration touched this stage.</summary>
    public bool IsChanged { get; }

    /// <summary>The tag the card draws beside its wrench icon — <see cref="ChangedTag"/> on a changed row no answer names, <see cref="YourAnswerTag"/> on an
    /// answered decision's own row — or <c>null</c>.</summary>
    public string? ChangeTag { get; }

    /// <summary>True while the card draws <see cref="ChangeTag"/>.</summary>
    public bool HasChangeTag => ChangeTag is not null;

    /// <summary>The card's automation name: the whole step the card draws, as one sentence a screen reader can stand on its own.</summary>
    public string AccessibleName
    {
        get
        {
            // "Step N:" sorts the cards in the order they run.
            string name = "Step " + Number + ": " + Name;
            // A decision with outcomes omits its type line on the card, so the sentence omits it
            // too and stays in step.
            if (ShowsTypeLine)
            {
                name += ". " + TypeWord + DetailSuffix;
            }

            if (ChangeTag is { } tag)
            {
                name += ". " + tag;
            }

            // IsDeciding is observable and notifies AccessibleName, so this clause appears and
            // disappears as the open question moves.
            if (IsDeciding)
            {
                name += ". The open question decides this step";
            }

            return name;
        }
    }

    /// <summary>Reports the open question <paramref name="decides"/> names: this row is it when the question's node is this stage's own node or one folded
    /// into it, and on the stage whose own node it is, the outcome named by the question's exit is marked awaiting.</summary>
    public void ShowOpenQuestion(SetupDecision? decides)
    {
        // Like the constructor, the row counts as deciding for folded nodes, but outcomes are
        // marked awaiting only when the question names this stage's own node.
        IsDeciding = decides is not null && Names(decides.NodeId);

        string? awaiting = decides is not null && string.Equals(decides.NodeId, NodeId, StringComparison.Ordinal)
            ? decides.Exit
            : null;

        foreach (WorkflowStageOutcomeViewModel outcome in Outcomes)
        {
            // A null question or one naming another stage clears every outcome's awaiting state,
            // so calling this with null resets the row.
            outcome.IsAwaiting = awaiting is not null && outcome.Outcome.IsNamedBy(awaiting);
        }
    }

    /// <summary>Reports the open question <paramref name="decides"/> names across every row — <see cref="ShowOpenQuestion(SetupDecision?)"/> on each.</summary>
    public static void ShowOpenQuestion(IEnumerable<WorkflowStageRowViewModel> rows, SetupDecision? decides)
    {
        ArgumentNullException.ThrowIfNull(rows);

        foreach (WorkflowStageRowViewModel row in rows)
        {
            row.ShowOpenQuestion(decides);
        }
    }

    /// <summary>One outcome's sentence — its label, the →, and where it leads.</summary>
    public static string OutcomeText(WorkflowStageOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // Unlike the outcome's TargetText, this always says "back to" for a back outcome, since a
        // sentence has no loop line to carry it.
        string target = outcome.ToName is { } name
            ? outcome.IsBack ? "back to " + name : name
            : "nothing follows";

        return outcome.Label + " → " + target;
    }

    /// <summary>The rows the job sheet's <b>Workflow</b> tab draws for the graph — one per stage whose node the graph declares, in the order they run, each with
    /// its one-based position. <paramref name="touched"/> are the node ids the graph's configuration changed; <paramref name="answered"/> is the answered
    /// question, whose exit marks the chosen outcome. A back outcome names its loop only through stages above it in this same timeline.</summary>
    public static IReadOnlyList<WorkflowStageRowViewModel> For(WorkflowGraph graph, IReadOnlySet<string>? touched = null, SetupDecision? answered = null)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // The outline's order is the timeline's order; positions and the above set both depend on
        // walking it once, front to back.
        ImmutableArray<WorkflowStage> stages = WorkflowStageOutline.Build(graph);
        List<WorkflowStageRowViewModel> rows = new(stages.Length);
        HashSet<string> above = new(StringComparer.Ordinal);

        foreach (WorkflowStage stage in stages)
        {
            if (graph.FindNode(stage.NodeId) is not { } node)
            {
                // Skipped stages take no number, so positions stay consecutive: rows.Count + 1
                // rather than the stage's index.
                continue; // a fold may name an undeclared node; one foreign id must not drop the whole timeline
            }

            // A fold counts as touched if any folded node was changed, not just the stage's own
            // node.
            bool isTouched = touched is not null && (touched.Contains(stage.NodeId) || stage.FoldedNodeIds.Any(touched.Contains));

            // An end node's detail is the one decision exit that leads into it.
            string? detail = node.Type == WorkflowNodeType.End ? EndDetail(stage, stages) : null;

            rows.Add(new WorkflowStageRowViewModel(stage, node, rows.Count + 1, isTouched, answered, above, detail));
            // Added after constructing the row, so a stage never counts as above itself and a back
            // outcome to its own node draws no loop.
            above.Add(stage.NodeId);
        }

        return rows;
    }

    /// <summary>True when <paramref name="nodeId"/> is this stage's own node or a node folded into it.</summary>
    private bool Names(string nodeId) => string.Equals(nodeId, Stage.NodeId, StringComparison.Ordinal) || Stage.FoldedNodeIds.Contains(nodeId, StringComparer.Ordinal);

    /// <summary>The capitalised type word on the card's type line; a type without a word of its own announces its spec's label, or "UNKNOWN TYPE".</summary>
    private static string TypeWordOf(WorkflowNode node) => node.Type switch
    {
        WorkflowNodeType.Trigger => "TRIGGER",
        WorkflowNodeType.Agent => "AI AGENT",
        WorkflowNodeType.Action => "ACTION",
        WorkflowNodeType.Human => "HUMAN",
        WorkflowNodeType.Wait => "WAIT",
        WorkflowNodeType.Condition => "CONDITION",
        WorkflowNodeType.Switch => "SWITCH",
        WorkflowNodeType.End => "END",
        _ => (node.Spec?.Label ?? "Unknown type").ToUpperInvariant(),
    };

    /// <summary>A stage's single detail line by its type; null for a condition, a switch or an end, and otherwise the node's subtitle on one line.</summary>
    private static string? DetailOf(WorkflowNode node) => node.Type switch
    {
        WorkflowNodeType.Trigger => TriggerDetail(node),
        WorkflowNodeType.Agent => AgentDetail(node),
        WorkflowNodeType.Action => ActionDetail(node),
        WorkflowNodeType.Condition or WorkflowNodeType.Switch or WorkflowNodeType.End => null,
        _ => OneLine(WorkflowNodePresentation.Subtitle(node)),
    };

    /// <summary>A trigger stage's wording: the event it listens for in readable words, then, where the graph scopes it, what it is scoped to; "Not configured"
    /// when no plain event is written.</summary>
    private static string? TriggerDetail(WorkflowNode node)
    {
        if (Plain(node.GetText("event")) is not { } triggerEvent)
        {
            return "Not configured";
        }

        string readable = WorkflowTriggerPresentation.Readable(triggerEvent);

        // With a scope, only the first separated part of the readable event is kept, e.g. "Issue
        // created · in X" with scope "project ABC" becomes "Issue created · project ABC".
        return ScopeOf(node) is not { } scope
            ? readable
            : readable.Split(Separator, StringSplitOptions.None)[0] + Separator + scope;
    }

    /// <summary>A node's scope out of its <c>with:</c> mapping — a project, the projects a JQL query reads, a repository, a schedule's time, in that order — or
    /// <c>null</c> where the graph scopes nothing.</summary>
    private static string? ScopeOf(WorkflowNode node)
    {
        if (node.Get("with") is not YamlMapping with)
        {
            return null;
        }

        // The first field present wins: project, then jql, then repository, then at.
        if (Field(with, "project") is { } project)
        {
            return "project " + project;
        }

        // A JQL query scopes by the projects it reads: one project, or an IN-list's keys.
        if (Field(with, "jql") is { } query && ProjectsOf(query) is { } projects)
        {
            // A jql that names no project falls through to repository and at.
            return projects;
        }

        if (Field(with, "repository") is { } repository)
        {
            return repository;
        }

        return Field(with, "at") is { } at ? "at " + at : null;
    }

    /// <summary>Every project a JQL query reads — <c>project X</c> for a <c>project = X</c> clause, <c>projects A, B, C</c> for a
    /// <c>project in (A, B, C)</c> IN-list — or <c>null</c> where the query names no project.</summary>
    internal static string? ProjectsOf(string jql)
    {
        // An IN-list is tried first, so a query holding both clause kinds is scoped by the list.
        if (ProjectInRegex().Match(jql) is { Success: true } inClause)
        {
            // Keys are trimmed of spaces and quotes, and empties dropped: `project in ("A", 'B',
            // )` gives "projects A, B".
            List<string> keys = [.. inClause.Groups["keys"].Value.Split(',').Select(k => k.Trim().Trim('"', '\'')).Where(k => k.Length > 0)];

            return keys.Count switch
            {
                0 => null,
                1 => "project " + keys[0],
                _ => "projects " + string.Join(", ", keys),
            };
        }

        if (ProjectEqualsRegex().Match(jql) is not { Success: true } eqClause)
        {
            return null;
        }

        // The key must start with a letter, so `project = 123` does not match and gives null.
        return "project " + eqClause.Groups["key"].Value;
    }

    /// <summary>An agent stage's detail line — the harness, then the configured model or, where no model is configured, the reasoning effort, then the last
    /// segment of the repository; the node's subtitle when none of these is written.</summary>
    private static string? AgentDetail(WorkflowNode node)
    {
        string? harness = Plain(node.GetText("harness"))?.Trim();
        string? model = Plain(node.GetText("model"))?.Trim();

        // Empty parts are dropped, e.g. harness claude, no model, effort high, repository org/app
        // gives three parts joined by " · ", ending in "app".
        return Joined([
            HarnessName(harness),
            model is not null ? ModelName(harness, model) : EffortName(Plain(node.GetText("effort"))?.Trim()),
            Plain(node.GetText("repository"))?.Trim() is { } repository ? repository[(repository.LastIndexOf('/') + 1)..] : null,
        ]) ?? OneLine(WorkflowNodePresentation.Subtitle(node));
    }

    /// <summary>An action stage's detail line — the service then the operation named by the node's <c>uses</c> — "Not configured" when the graph leaves
    /// <c>uses</c> out, or the raw tag when nothing readable results.</summary>
    private static string? ActionDetail(WorkflowNode node)
    {
        if (Plain(node.GetText("uses"))?.Trim() is not { } uses)
        {
            return "Not configured";
        }

        // Only the first dot splits: "jira.issue.create" gives service "jira" and operation
        // "issue.create".
        int dot = uses.IndexOf('.');
        string service = dot < 0 ? uses : uses[..dot];
        string? operation = dot < 0 ? null : uses[(dot + 1)..];

        // An action that scopes itself names the scope in place of the operation.
        return Joined([
            ServiceName(service),
            ScopeOf(node) ?? (string.IsNullOrWhiteSpace(operation) ? null : WorkflowTriggerPresentation.Words(operation)),
        ]) ?? uses;
    }

    /// <summary>An end node's detail — the one decision outcome that leads into it, as "name exit" after a question or "name: exit" otherwise; null where no
    /// decision outcome, or more than one, leads into it.</summary>
    private static string? EndDetail(WorkflowStage end, ImmutableArray<WorkflowStage> stages)
    {
        // Back outcomes are skipped, so only forward decision exits name an end.
        List<(string Name, string Label)> exits = stages
            .Where(static s => s.IsDecision)
            .SelectMany(s => s.Outcomes
                .Where(o => !o.IsBack && string.Equals(o.ToNodeId, end.NodeId, StringComparison.Ordinal))
                .Select(o => (Name: s.Name, o.Label)))
            .ToList();

        // A name ending in '?' reads as a question, e.g. "Approved? yes"; otherwise "Review: yes".
        return exits.Count != 1
            ? null
            : exits[0].Name.EndsWith('?')
                ? exits[0].Name + " " + exits[0].Label
                : exits[0].Name + ": " + exits[0].Label;
    }

    /// <summary>A harness kind named in plain words — the engine name for the known kinds, a catalog entry's display name otherwise, else humanized; null when
    /// no harness is written.</summary>
    private static string? HarnessName(string? kind) => kind switch
    {
        null => null,
        "claude" or "codex" => SetupTexts.EngineName(kind),
        _ => AiHarness.All.FirstOrDefault(o => o.BaseCommand is not null && string.Equals(o.Kind, kind, StringComparison.Ordinal))?.DisplayName
            ?? WorkflowNodePresentation.Humanized(kind),
    };

    /// <summary>A model value named in plain words — a Claude model (or one with no harness written) by its catalog label, any other harness's model as written.</summary>
    private static string ModelName(string? harness, string model) => harness is null or "claude"
        ? WorkflowSetupAnalyzers.ClaudeModelLabel(model)
        : model;

    /// <summary>An effort value in the <see cref="AiHarness"/> catalog's words, else humanized.</summary>
    private static string? EffortName(string? effort) => effort is null
        ? null
        : AiHarness.Efforts.Concat(AiHarness.CodexEfforts).FirstOrDefault(o => o.Id.Length > 0 && string.Equals(o.Id, effort, StringComparison.Ordinal))?.DisplayName
            ?? WorkflowNodePresentation.Humanized(effort);

    /// <summary>A service tag named in plain words — a recognised service by its own label, <c>pr</c> and <c>local</c> in fixed words, any other tag humanized.</summary>
    private static string ServiceName(string extension)
    {
        WorkflowTriggerService known = WorkflowTriggerPresentation.ServiceFor(extension);

        // The Zensavex service is the fallback ServiceFor returns for an unrecognised tag, so it and
        // an unlabelled service both go to the fixed words below.
        if (!ReferenceEquals(known, WorkflowTriggerPresentation.Zensavex) && known.Label.Length > 0)
        {
            return known.Label;
        }

        // Matching is case-insensitive here, e.g. "PR" reads "Pull request".
        return extension.ToLowerInvariant() switch
        {
            "pr" => "Pull request",
            "local" => "Local element",
            _ => WorkflowTriggerPresentation.Capitalized(WorkflowTriggerPresentation.Words(extension)),
        };
    }

    /// <summary>A string member of <paramref name="with"/> that the graph wrote statically — <c>null</c> when it is missing, empty or written with a
    /// <c>{{ }}</c> expression — with any newlines flattened.</summary>
    private static string? Field(YamlMapping @with, string key) => @with.Get(key) is YamlScalar value && !value.IsAbsent ? OneLine(Plain(value.Value)?.Trim()) : null;

    /// <summary>The text the graph wrote, or <c>null</c> when it is absent, blank or holds a <c>{{ }}</c> expression.</summary>
    private static string? Plain(string? value) => !string.IsNullOrWhiteSpace(value) && !value.Contains("{{", StringComparison.Ordinal) ? value : null;

    /// <summary>The non-null, non-whitespace <paramref name="parts"/>, joined by <see cref="Separator"/>; null when there are none.</summary>
    private static string? Joined(IEnumerable<string?> parts)
    {
        List<string> kept = [.. parts.Where(static p => !string.IsNullOrWhiteSpace(p))];

        return kept.Count == 0 ? null : string.Join(Separator, kept);
    }

    /// <summary>The text with its line endings replaced by spaces.</summary>
    private static string? OneLine(string? text) => text?.ReplaceLineEndings(" ");

    /// <summary>The JQL's <c>project in (…)</c> clause.</summary>
    [GeneratedRegex(@"\bproject\s+in\s*\((?<keys>[^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProjectInRegex();

    /// <summary>The JQL's <c>project = …</c> clause.</summary>
    [GeneratedRegex(@"\bproject\s*=\s*[""']?(?<key>[A-Za-z][A-Za-z0-9_]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProjectEqualsRegex();
}

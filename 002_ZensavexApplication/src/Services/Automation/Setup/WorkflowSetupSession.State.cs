/*
 * Keeps the setup session's state and the helpers built on it. It reads issue prefixes, Jira hosts
 * and example evidence from the current digest, matches proposed local elements against the
 * workflow's action nodes, and builds the questions shown to the user. Every state change goes
 * through Set, which applies a function to the session state, drops idle progress, publishes the
 * result, may save it to the store and raises Changed. Busy, Settle, Cancelled and Fail move the
 * snapshot around a model turn, with StablePhase choosing where to land. Restore turns a saved
 * state back into a live one, and Exclusive drops overlapping entry points instead of queuing
 * them.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Layout;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// Groups prefixes from all projects by exact spelling and ranks each group by its total
    /// Mentions, with ordinal key order breaking ties. For example, ABC with 3 and 2 mentions in
    /// two projects (5) comes before XYZ with 4. With no digest the list is empty.
    /// </summary>
    private IReadOnlyList<string> IssuePrefixes()
    {
        // Digest is read once, so the null check and the query use the same instance.
        var d = Digest;
        return d is null
            ? []
            : d.Model.Projects
                .SelectMany(p => p.IssuePrefixes)
                .GroupBy(p => p.Prefix, StringComparer.Ordinal)
                .OrderByDescending(g => g.Sum(p => p.Mentions))
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key)
                .ToArray();
    }

    /// <summary>
    /// Gives the highest-ranked prefix, or null when there are none.
    /// </summary>
    private string? TopIssuePrefix() => IssuePrefixes().FirstOrDefault();

    /// <summary>
    /// Matches the project case-insensitively, unlike the ordinal grouping in IssuePrefixes. It
    /// returns the sample of the single entry with the most mentions, not a summed group. The
    /// result is null with no digest or no match.
    /// </summary>
    private string? SampleFor(string project)
    {
        var d = Digest;
        return d is null
            ? null
            : d.Model.Projects
                .SelectMany(p => p.IssuePrefixes)
                .Where(p => string.Equals(p.Prefix, project, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Mentions)
                .Select(p => p.Sample)
                .FirstOrDefault();
    }

    /// <summary>
    /// The IsDefault test keeps a default ImmutableArray from being returned. A missing digest, no
    /// system named exactly "jira", or null hosts also fall through to an empty array.
    /// </summary>
    private IReadOnlyList<string> DigestJiraHosts() =>
        Digest?.Model.Systems.FirstOrDefault(s => s.System == "jira")?.Hosts is { IsDefault: false } hosts
            ? hosts
            : ImmutableArray<string>.Empty;

    /// <summary>
    /// Fills example text and project name from the digest's examples. SimilarCount comes from the
    /// first cluster that lists the same example id. An empty or unknown id leaves all three null
    /// while the observation, id and scope still pass through.
    /// </summary>
    private SetupEvidence Resolve(SetupModelEvidence evidence)
    {
        HistoryExample? example = null;
        int? similar = null;
        var id = evidence.ExampleId;
        if (!string.IsNullOrEmpty(id) && Digest is { } d && d.Examples.TryGetValue(id, out var found))
        {
            example = found;
            similar = d.Model.Clusters.OrEmpty().FirstOrDefault(c => c.Examples.OrEmpty().Any(e => string.Equals(e.Id, id, StringComparison.Ordinal)))?.Count;
        }
        return new SetupEvidence(evidence.Observation, evidence.ExampleId, example?.Text, example?.ProjectName, evidence.Scope)
        {
            SimilarCount = similar
        };
    }

    /// <summary>
    /// Keeps only proposed elements that some action node actually uses as "local.&lt;id&gt;",
    /// drawing from the offered list and then the previous proposal. Within each id, a definition
    /// the store reports a problem for wins. Otherwise disagreeing copies are flagged, so "lint"
    /// offered with different Argv than before yields "lint has conflicting definitions".
    /// </summary>
    private ImmutableArray<SetupProposedElement> ElementsNeeded(
        WorkflowDocument document,
        ImmutableArray<SetupProposedElement> offered,
        SetupProposal? previous)
    {
        // The uses text is trimmed before the case-sensitive "local." check, so " local.lint "
        // yields "lint". Nodes without a uses value are filtered out by OfType.
        var used = document.Graph.Nodes
            .Where(n => n.Type == WorkflowNodeType.Action)
            .Select(n => n.GetText("uses")?.Trim())
            .OfType<string>()
            .Where(u => u.StartsWith("local.", StringComparison.Ordinal))
            .Select(u => u["local.".Length..])
            .ToHashSet(StringComparer.Ordinal);
        // Offered elements come first in the concatenation, so when all copies agree the offered
        // one is returned.
        return [.. offered.OrEmpty()
            .Concat(previous?.Elements ?? ImmutableArray<SetupProposedElement>.Empty)
            .Where(e => used.Contains(e.Id))
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .Select(group =>
            {
                var definitions = group.ToArray();
                foreach (var definition in definitions)
                {
                    // A store problem takes precedence over a definition conflict and is reported
                    // on the definition that has it.
                    if (LocalElementStore.Problem(definition.ToElement()) is { } problem)
                    {
                        return definition with { Problem = problem };
                    }
                }
                var first = definitions[0];
                return definitions.All(other => SameDefinition(first, other))
                    ? first
                    : first with { Problem = $"{first.Id} has conflicting definitions" };
            })
        ];
    }

    /// <summary>
    /// Argv and Inputs are compared in order, so a reordered argument list counts as a conflict.
    /// Fields not listed here are ignored.
    /// </summary>
    private static bool SameDefinition(SetupProposedElement a, SetupProposedElement b) =>
        string.Equals(a.Id, b.Id, StringComparison.Ordinal) &&
        string.Equals(a.Title, b.Title, StringComparison.Ordinal) &&
        a.Argv.SequenceEqual(b.Argv, StringComparer.Ordinal) &&
        a.Inputs.SequenceEqual(b.Inputs, StringComparer.Ordinal) &&
        a.TimeoutSeconds == b.TimeoutSeconds &&
        a.ReadOnly == b.ReadOnly;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the id is accepted from any one of three sources.
    /// These are an offered element the store finds no problem with, an element of the current
    /// proposal checked without the store, or an element already in _elements. The IsDefault test
    /// keeps a default array from being enumerated.
    /// </summary>
    private bool IsLocalElement(string uses, ImmutableArray<SetupProposedElement> offered) =>
        uses.StartsWith("local.", StringComparison.Ordinal) &&
        uses["local.".Length..] is var id &&
        (!offered.IsDefault &&
            offered.Any(e => e.Id == id && LocalElementStore.Problem(e.ToElement()) is null) ||
        Snapshot.Proposal is { } proposal &&
            proposal.Elements.Any(e => e.Id == id) ||
        _elements.Find(id) is not null);

    /// <summary>
    /// The "element:" prefix ties the answer back to this element. The choice is single, not multi,
    /// and free text is allowed, matching the Multi and AllowFreeText positions used by
    /// ModelQuestion.
    /// </summary>
    private SetupQuestion ElementQuestion(SetupProposedElement element) =>
        new(
            $"element:{element.Id}",
            Texts.ElementQuestion(element),
            [
                new SetupOption(CreateOption, Texts.CreateElement),
                new SetupOption(AgentOption, Texts.UseAgentInstead)
            ],
            false,
            true,
            ElementSource);

    /// <summary>
    /// Decides is re-resolved against the document, so a claim naming a node that does not exist
    /// becomes null.
    /// </summary>
    private static SetupQuestion ModelQuestion(SetupModelQuestion question, WorkflowDocument document) =>
        new(
            $"model:{question.Id}",
            question.Text,
            question.Options,
            question.Multi,
            question.AllowFreeText,
            ModelSource)
        {
            Decides = Decision(question.Decides, document)
        };

    /// <summary>
    /// Turns a model's claim into a node id and optional exit that exist in the document. The
    /// result is null when there is no claim, no document or no such node, and node-only when the
    /// exit is empty. Otherwise the exit is matched trimmed and case-insensitively against each
    /// outgoing edge's spellings, and the router label is returned as the canonical name. For
    /// example, "yes" matching a CaseValue of "Yes" returns that edge's label.
    /// </summary>
    internal static SetupDecision? Decision(SetupDecision? claim, WorkflowDocument? document)
    {
        if (claim is null || document?.Graph.FindNode(claim.NodeId) is not { } node)
        {
            return null;
        }
        if (claim.Exit is not { Length: > 0 } exit)
        {
            return new SetupDecision(node.Id, null);
        }
        foreach (var edge in document.Graph.EdgesFrom(node.Id))
        {
            var label = WorkflowEdgeRouter.LabelOf(edge, node);
            var candidates = new[] { label, edge.ExitKey, edge.Slot, edge.Label, edge.CaseValue?.Value };
            if (candidates.Any(spelled =>
                    !string.IsNullOrWhiteSpace(spelled) &&
                    string.Equals(spelled.Trim(), exit, StringComparison.OrdinalIgnoreCase)))
            {
                return new SetupDecision(node.Id, label ?? edge.ExitKey);
            }
        }
        // An exit that matches no edge still keeps the node, with no exit.
        return new SetupDecision(node.Id, null);
    }

    /// <summary>
    /// Posts the question only when the last question message has different text, so asking it
    /// again adds no duplicate line.
    /// </summary>
    private void Answering(SetupQuestion question)
    {
        var last = Snapshot.Messages.LastOrDefault(m => m.IsQuestion);
        if (last is null || !string.Equals(last.Text, question.Text, StringComparison.Ordinal))
        {
            // Model questions appear as assistant messages and all others as local "info" lines.
            var kind = question.Source == ModelSource ? SetupMessageKind.Assistant : SetupMessageKind.Local;
            AddMessage(kind, question.Text, kind == SetupMessageKind.Local ? "info" : null, isQuestion: true);
        }
        // LastAnswered is written only on change, which avoids an extra save and Changed event.
        if (_state.LastAnswered != question.Decides)
        {
            Set(s => s with { LastAnswered = question.Decides });
        }
    }

    /// <summary>
    /// The project key is upper-cased invariantly. OnReturn and Merge are built only when their
    /// mode strings are non-empty, and the third OnReturn argument is always false.
    /// </summary>
    private static SetupRulesDraft? RulesOf(SetupModelRules? rules) =>
        rules is null
            ? null
            : new SetupRulesDraft(
                rules.Project.ToUpperInvariant(),
                rules.Connection,
                new ProjectRuleBody(
                    new RuleStatuses(rules.InProgress, rules.Testing, rules.Returned, rules.Done),
                    OnReturn: rules.OnReturn is { Length: > 0 } fix ? new RuleOnReturn(fix, rules.ReturnHarness, false) : null,
                    Merge: rules.MergeMode is { Length: > 0 } merge ? new RuleMerge(merge, rules.MergeStrategy) : null,
                    MayComment: rules.MayComment,
                    MayTransition: rules.MayTransition));

    /// <summary>
    /// Falls back from the proposal's name to the graph's name, then to "Workflow".
    /// </summary>
    private static string ProposalName(SetupModelProposal proposal, WorkflowDocument document) =>
        proposal.Name is { Length: > 0 } name
            ? name
            : document.Graph.Name is { Length: > 0 } graphName
                ? graphName
                : "Workflow";

    /// <summary>
    /// Only an accepted check whose document name differs from the trimmed name is redone. The
    /// document is copied under the new name, rendered and validated again against the catalog, and
    /// anything else is returned unchanged.
    /// </summary>
    private ProposalCheck Named(ProposalCheck check, string name) =>
        check.Accepted && !string.IsNullOrWhiteSpace(name) && check.Document is { } document && !string.Equals(document.Graph.Name, name.Trim(), StringComparison.Ordinal)
            ? WorkflowProposalValidator.Check(WorkflowDocuments.Render(WorkflowCopies.Duplicate(document, name.Trim())), _catalog)
            : check;

    /// <summary>
    /// Explicit rules win. Otherwise the first trigger whose with.jql matches JqlProject gives the
    /// key, so "project = abc AND status = Open" yields "ABC".
    /// </summary>
    private static string? ProjectKeyOf(WorkflowDocument document, SetupRulesDraft? rules)
    {
        if (rules is not null)
        {
            return rules.Project;
        }
        foreach (var node in document.Graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger))
        {
            if ((node.Get("with") as YamlMapping)?.Get("jql") is YamlScalar { Value: { } jql } &&
                JqlProject().Match(jql) is { Success: true } match)
            {
                return match.Groups[1].Value.ToUpperInvariant();
            }
        }
        return null;
    }

    /// <summary>
    /// Only absolute URIs produce a host, so relative or malformed text gives null.
    /// </summary>
    private static string? HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;

    /// <summary>
    /// WaitAsync(0) never waits, so a call arriving while another holds the gate returns at once
    /// without running. Release runs only on the path that acquired the gate.
    /// </summary>
    private async Task Exclusive(Func<Task> operation)
    {
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forget runs before the state is replaced wholesale with Empty. Only mode, analyzer and start
    /// time carry over, and the result is saved and announced through Set.
    /// </summary>
    private void Reset(SetupMode mode, SetupAnalyzer analyzer)
    {
        Forget();
        var now = _time.GetUtcNow();
        Set(_ => SetupSessionState.Empty with
        {
            Snapshot = SetupSnapshot.Empty with { Mode = mode, Analyzer = analyzer, StartedAt = now }
        });
    }

    /// <summary>
    /// Marks the snapshot busy and clears any failure. The progress clock restarts when pending is
    /// null or the phase changed. When pending text is given and the phase is the same, the
    /// existing Since is kept so elapsed time keeps counting. The analyzer falls back to
    /// TurnAnalyzer and the facts to _facts.
    /// </summary>
    private void Busy(
        SetupPhase phase,
        string text,
        string? pending,
        SetupProgressStage stage) =>
        Set(s =>
        {
            var now = _time.GetUtcNow();
            var renewProgress = pending is null;
            var current = renewProgress
                ? now
                : s.Snapshot.Progress?.Since is { } started && s.Snapshot.Phase == phase
                    ? started
                    : now;
            return s with
            {
                PendingText = pending,
                Snapshot = s.Snapshot with
                {
                    Phase = phase,
                    Failure = null,
                    IsBusy = true,
                    BusyText = text,
                    Progress = new SetupProgress(stage, renewProgress ? now : current, s.Snapshot.Analyzer ?? TurnAnalyzer(), s.Snapshot.DigestFacts ?? _facts!)
                }
            };
        });

    /// <summary>
    /// Clearing IsBusy and BusyText also makes Set drop Progress.
    /// </summary>
    private void Settle(SetupPhase phase) =>
        Set(s => s with
        {
            PendingText = null,
            Snapshot = s.Snapshot with { Phase = phase, IsBusy = false, BusyText = null }
        });

    /// <summary>
    /// Returns to the stable phase of the snapshot taken before the turn and restores its question.
    /// It then adds a local cancelled line keyed "stopped".
    /// </summary>
    private void Cancelled(SetupSnapshot before)
    {
        Set(s => s with
        {
            PendingText = null,
            Snapshot = s.Snapshot with
            {
                Phase = StablePhase(before),
                Question = before.Question,
                IsBusy = false,
                BusyText = null
            }
        });
        AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
    }

    private void Fail(SetupFailureKind kind, string message, string? pending, SetupSnapshot before) =>
        Fail(new SetupFailure(kind, message), pending, before);

    /// <summary>
    /// Keeps the pending text and records in ResumePhase where to go after the failure. A question
    /// set during the turn is kept, with the pre-turn one as a fallback. The log shows "-" when the
    /// failure names no engine.
    /// </summary>
    private void Fail(SetupFailure failure, string? pending, SetupSnapshot before)
    {
        _logger.LogInformation("Setup assistant turn failed: {Kind} ({Engine})", failure.Kind, failure.Engine ?? "-");
        Set(s => s with
        {
            PendingText = pending,
            ResumePhase = StablePhase(before),
            Snapshot = s.Snapshot with
            {
                Phase = SetupPhase.Failed,
                Failure = failure,
                IsBusy = false,
                BusyText = null,
                Question = s.Snapshot.Question ?? before.Question
            }
        });
    }

    /// <summary>
    /// Working and failed phases land on Asking with no proposal and on Proposing with one. Every
    /// other phase is kept.
    /// </summary>
    private static SetupPhase StablePhase(SetupSnapshot snapshot) =>
        snapshot.Phase switch
        {
            SetupPhase.Analyzing or SetupPhase.Refining or SetupPhase.Failed =>
                snapshot.Proposal is null ? SetupPhase.Asking : SetupPhase.Proposing,
            var phase => phase
        };

    private string AddMessage(
        SetupMessageKind kind,
        string text,
        string? key = null,
        bool isQuestion = false,
        bool busy = false)
    {
        // The id comes from the counter before Set increments it, so a counter of 4 gives "m5" and
        // sets Counter to 5.
        var id = $"m{_state.Counter + 1}";
        var now = _time.GetUtcNow();
        Set(s => s with
        {
            Counter = s.Counter + 1,
            Snapshot = s.Snapshot with
            {
                Messages = s.Snapshot.Messages.Add(
                    new SetupMessage(id, kind, text, now) { LocalKind = key, IsQuestion = isQuestion }),
                // A busy line is also what the working indicator says until the turn settles.
                IsBusy = busy || s.Snapshot.IsBusy,
                BusyText = busy ? text : s.Snapshot.BusyText,
            }
        });
        return id;
    }

    /// <summary>
    /// Progress is dropped whenever the snapshot is neither busy nor showing busy text, so no stale
    /// progress survives an idle state. Volatile.Write publishes the new state to threads reading
    /// _state.
    /// </summary>
    private void Set(Func<SetupSessionState, SetupSessionState> change, bool persist = true, bool raise = true)
    {
        var next = change(_state);
        if (next.Snapshot is { IsBusy: false, BusyText: null, Progress: not null })
        {
            next = next with { Snapshot = next.Snapshot with { Progress = null } };
        }
        Volatile.Write(ref _state, next);
        if (persist)
        {
            _store.Save(next);
        }
        // Changed fires after every update, including ones that are not persisted, unless the
        // caller asks for a quiet one.
        if (raise) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null save gives Empty. Otherwise busy flags, digest data and progress are cleared and
    /// Language reset to "en". Confirming becomes Integration when a connection exists and
    /// Proposing when not. A working phase becomes Failed with an Interrupted failure and a
    /// "stopped" message, except in the template fill case below.
    /// </summary>
    private SetupSessionState Restore(SetupSessionState? saved)
    {
        // Maps Confirming to Proposing for the saved resume and connection-return phases.
        static SetupPhase? Current(SetupPhase? phase) => phase == SetupPhase.Confirming ? SetupPhase.Proposing : phase;

        if (saved is null)
        {
            return SetupSessionState.Empty;
        }
        var lost = saved.Snapshot with
        {
            IsBusy = false,
            BusyText = null,
            DigestText = null,
            DigestFacts = null,
            DigestSentTo = [],
            DigestLineId = null,
            Progress = null,
            Language = "en"
        };
        if (lost.Phase == SetupPhase.Confirming)
        {
            lost = lost with { Phase = lost.Connection is null ? SetupPhase.Proposing : SetupPhase.Integration };
        }
        saved = saved with
        {
            ResumePhase = Current(saved.ResumePhase),
            ConnectionReturn = Current(saved.ConnectionReturn)
        };
        // Checked before the interrupted case, so a template start paused on the fill-method
        // question returns to Asking instead of Failed.
        if (lost.Phase == SetupPhase.Analyzing &&
            saved.TemplateStartId is not null &&
            lost.Question?.Id == "fill-method")
        {
            lost = lost with { Phase = SetupPhase.Asking };
        }
        if (lost.Phase is SetupPhase.Analyzing or SetupPhase.Refining)
        {
            var texts = SetupTexts.For(lost.Language);
            // Adds the interrupted message under the next id and advances Counter to match, as
            // AddMessage would.
            var n = saved.Counter + 1;
            lost = lost with
            {
                Phase = SetupPhase.Failed,
                Failure = new SetupFailure(SetupFailureKind.Interrupted, "Zensavex was closed while the model was working."),
                Messages = lost.Messages.Add(
                    new SetupMessage($"m{n}", SetupMessageKind.Local, texts.Interrupted, _time.GetUtcNow())
                    {
                        LocalKind = "stopped"
                    })
            };
            saved = saved with
            {
                Snapshot = lost,
                Counter = n,
                ResumePhase = saved.ResumePhase ?? (lost.Proposal is null ? SetupPhase.Asking : SetupPhase.Proposing)
            };
            return saved;
        }
        return saved with { Snapshot = lost };
    }

    /// <summary>
    /// Any failure without its own case maps to Failed.
    /// </summary>
    private static SetupFailureKind Map(HeadlessModelFailure failure) => failure switch
    {
        HeadlessModelFailure.CliMissing => SetupFailureKind.CliMissing,
        HeadlessModelFailure.NotLoggedIn => SetupFailureKind.NotLoggedIn,
        HeadlessModelFailure.Timeout => SetupFailureKind.Timeout,
        HeadlessModelFailure.BadOutput => SetupFailureKind.BadOutput,
        _ => SetupFailureKind.Failed
    };

    private static string DefaultDetail(HeadlessModelFailure failure) => failure switch
    {
        HeadlessModelFailure.CliMissing => "Claude Code or Codex isn't installed.",
        HeadlessModelFailure.NotLoggedIn => "Run claude in a terminal and sign in.",
        HeadlessModelFailure.Timeout => "The model took too long to answer.",
        HeadlessModelFailure.BadOutput => "The model's answer is not the JSON Zensavex asked for.",
        _ => "The model call failed."
    };

    /// <summary>
    /// Captures the first key after "project =" or "project in (", allowing an opening quote. A key
    /// is a letter followed by 1 to 9 letters or digits, so "project in (\"abc\", \"def\")"
    /// captures "abc".
    /// </summary>
    [GeneratedRegex("project\\s*(?:=|in)\\s*\\(?\\s*\"?([A-Za-z][A-Za-z0-9]{1,9})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JqlProject();

    /// <summary>
    /// Runs under Exclusive, and cancellation is checked before the session is reset. The preview
    /// and its hash are stored before the opening goal question is asked.
    /// </summary>
    public Task BeginDiscoveryAsync(
        SetupAnalyzer analyzer,
        HistoryDigestOutcome? preview,
        CancellationToken ct) =>
        Exclusive(() =>
        {
            ct.ThrowIfCancellationRequested();
            Reset(SetupMode.History, analyzer);
            _discoveryPreview = preview;
            if (preview is not null)
            {
                Set(s => s with { Snapshot = s.Snapshot with { PendingPreviewHash = SummaryHash(preview) } });
            }
            AskDiscovery(SetupDiscoveryState.Empty, "goal", "What would you like an automation to help you with?",
                ImmutableArray.Create(
                    new SetupOption("explore", "Explore my recurring work"),
                    new SetupOption("review", "Speed up reviews"),
                    new SetupOption("report", "Prepare team updates")));
            return Task.CompletedTask;
        });

    /// <summary>
    /// The question id is DiscoverySource plus the field. Asking clears pending text, failure and
    /// busy state and puts the session in the Asking phase.
    /// </summary>
    private void AskDiscovery(
        SetupDiscoveryState state,
        string field,
        string question,
        ImmutableArray<SetupOption> options) =>
        Set(s => s with
        {
            PendingText = null,
            Snapshot = s.Snapshot with
            {
                Discovery = state,
                Phase = SetupPhase.Asking,
                Failure = null,
                IsBusy = false,
                BusyText = null,
                Question = new SetupQuestion(
                    $"{DiscoverySource}.{field}",
                    question,
                    options,
                    false,
                    true,
                    DiscoverySource)
            }
        });
}

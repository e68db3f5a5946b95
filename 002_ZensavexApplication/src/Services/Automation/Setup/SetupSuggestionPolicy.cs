using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The deterministic boundary between a digested proposal and an executable starter. It grounds evidence,
/// gates completeness/permission, derives a draft locally, and re-evaluates the same validator a creator build will
/// use. It never assigns confidence or chooses a number of suggestions.
/// </summary>
internal static class SetupSuggestionPolicy {
    /// <summary>
    /// A fact is evidence only if it is a named, non-category system or recurring work. It also
    /// needs at least one stored example that is more than a control wrapper.
    /// </summary>
    internal static bool Supports(HistoryEvidenceFact fact, HistoryDigest digest) => (fact.Kind == "system" && HistorySignals.KindOfSystem(fact.Name) != "category" || Repeated(fact)) && fact.ExampleIds.Any(id => digest.Examples.TryGetValue(id, out var example) && !IsWrapper(example.Text));

    // Workflow shape is read-only evidence. Work must recur across sessions; a bare tool selection is context and
    // never promotes a suggestion nor earns automation from one repeated session.
    private static bool Repeated(HistoryEvidenceFact fact) => fact.Kind is "cluster" or "sequence" && fact.Count >= 3 && fact.Sessions >= 2 && fact.Days >= 2;

    /// <summary>
    /// Produces the complete user-facing candidate list: every suggestion whose every fact, example, source message,
    /// declared capability, and tool named in its text still exists. No probability, confidence label, rank slice, or
    /// graph value participates in the admission decision.
    /// </summary>
    /// <remarks>Internal for deterministic digest → grounding → graph → validation tests.</remarks>
    internal static ImmutableArray<SetupHistoryIdea> Ground(ImmutableArray<SetupHistoryIdea> candidates, HistoryDigest digest, IRunCapabilityCatalog catalog, string goal) {
        var grounded = new List<(SetupHistoryIdea Idea, int Sessions, int MatchingGoalWords)>();
        var facts = digest.Model.Facts.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var actions = catalog.Actions().SelectMany(a => a.Aliases.Append(a.Uses)).Concat((string[])["agent", "human"]).ToHashSet(StringComparer.Ordinal);
        var available = actions.Concat(catalog.Events().Select(e => e.Id)).ToHashSet(StringComparer.Ordinal);

        foreach (var idea in candidates) {
            // Reject the card early if it has no executable capability, points at an unknown or
            // null fact, declares a capability the catalog lacks, or its work or outcome is only a
            // wrapper phrase.
            if (!idea.Capabilities.Any(actions.Contains) || idea.FactIds.Any(id => id is null || !facts.ContainsKey(id)) || idea.Capabilities.Any(c => !available.Contains(c)) || IsWrapper(idea.Work) || IsWrapper(idea.Outcome)) continue;
            // Never admit an empty card, and never weaken the explicit cross-project separation rule.
            var evidenceFacts = idea.FactIds.Distinct().Select(id => facts[id]).ToArray();
            if (evidenceFacts.Any(f => f.Project != idea.Project || !Supports(f, digest))) continue;
            var promisedTools = ExplicitTools(idea.Trigger + " " + idea.Work + " " + idea.Outcome);
            // A system fact must name a tool that appears in the card text. A non-system fact is
            // allowed only on observed cards, and one of its examples must restate the outcome and
            // the work.
            if (evidenceFacts.Any(f => f.Kind == "system" ? !IdentifiesTool(idea, f.Name) : idea.Kind != "observed" || !MatchesObservation(idea, f, digest, promisedTools))) continue;
            // Suggested work may tell the person which tool to use, but an unused named system/API creates no
            // obligation in the setup, permission summary, or workflow yet. Observed labels remain provenance text.
            if (idea.Kind == "suggested" && promisedTools.Except(evidenceFacts.Select(f => f.Name)).Any()) continue;
            // The proof cites the strongest supporting fact by session count. On observed cards
            // only recurring facts qualify; on suggested cards only system facts do.
            var support = evidenceFacts.Where(f => idea.Kind == "observed" ? Repeated(f) : f.Kind == "system").OrderByDescending(f => f.Sessions).FirstOrDefault();
            if (support is null) continue;
            var scope = digest.ProjectNames.GetValueOrDefault(support.Project ?? "");
            var source = idea.Kind == "observed" ? "recurring request" : support.Name + " tool signal";
            var proof = $"{scope ?? "Unassigned project"} · {source} · {support.Count} observations in {support.Sessions} sessions on {support.Days} days · {support.FirstSeen} – {support.LastSeen}";
            grounded.Add((idea with { ScopeLabel = scope, Proof = proof, Fingerprint = Fingerprint(evidenceFacts, digest) }, support.Sessions, Words(goal).Intersect(Words(idea.Work + " " + idea.Outcome)).Count()));
        }

        // Every independently grounded proposal is provided. Deduplicate exact restatements only; do
        // not restore stochastic importance ranking or reduce the user's choice to a model-selected top subset.
        return [.. grounded.OrderByDescending(x => x.Idea.Kind == "observed").ThenByDescending(x => x.MatchingGoalWords).ThenByDescending(x => x.Sessions).Select(x => x.Idea).DistinctBy(i => (i.Project, i.Work.ToLowerInvariant(), i.Outcome.ToLowerInvariant()))];
    }

    internal static bool StillGrounded(SetupHistoryIdea idea, HistoryDigest digest) {
        // Duplicate fact ids on the card are collapsed before counting, so a repeated id does not
        // make a valid card look stale.
        var facts = digest.Model.Facts.Where(f => idea.FactIds.Contains(f.Id)).ToList();
        // A missing, contradicted, or materially changed member makes the whole card stale. No surviving subset
        // is rendered as though the reviewed recommendation still existed.
        return facts.Count == idea.FactIds.Distinct().Count() && facts.All(f => Supports(f, digest)) && Fingerprint(facts, digest) == idea.Fingerprint;
    }
    /// <summary>
    /// Facts are sorted by id and example ids are sorted, so the hash does not depend on storage
    /// order. Any change in counts, dates, project name or example text changes the fingerprint.
    /// </summary>
    private static string Fingerprint(IEnumerable<HistoryEvidenceFact> facts, HistoryDigest digest) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(facts.OrderBy(f => f.Id, StringComparer.Ordinal).Select(f => new { f.Id, f.Kind, f.Name, f.Confidence, f.Count, f.Sessions, f.Days, f.Project, ProjectName = digest.ProjectNames.GetValueOrDefault(f.Project ?? ""), f.FirstSeen, f.LastSeen, Examples = f.ExampleIds.Order(StringComparer.Ordinal).Select(id => digest.Examples.GetValueOrDefault(id)) }))));
    /// <summary>
    /// Single-character tokens and filler or generic verbs are dropped, so "please create the
    /// report" yields only "report".
    /// </summary>
    private static IEnumerable<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).Where(w => w.Length > 1 && w is not ("the" or "and" or "for" or "from" or "with" or "this" or "that" or "then" or "to" or "an" or "of" or "me" or "my" or "prepare" or "provide" or "produce" or "generate" or "create" or "please"));
    // Read-only propositions, not a finite process list. They prevent Zensavex's own conversation controls from being
    // projected into user automation while leaving substantive, capability-grounded suggestions available.
    private static bool IsWrapper(string text) => HistorySignals.IsAtomicRequest(text) || Regex.IsMatch(text, @"^\s*(?:(?:simply|just)\s+)?(?:notify|announce|acknowledge|сообщи(?:ть)?|уведоми(?:ть)?|подтверди(?:ть)?)\b.*\b(?:ready|done|complete[ds]?|finished|request|готов[оы]?|заверш[её]н[аоы]?|выполнен[аоы]?)\b[.?! ]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires two shared goal words, or one when the goal has only one word. An empty goal never
    /// matches.
    /// </summary>
    private static bool Matches(string goal, string work) { var words = Words(goal).Distinct(StringComparer.Ordinal).ToArray(); return words.Length != 0 && words.Intersect(Words(work)).Count() >= Math.Min(words.Length, 2); }
    // A history item is evidence only by itself. Read-only/no-write wording, another projects' goal, or another
    // repository/channel/service does not elevate repeated topic-only work into an action the person asked for.
    private static bool MatchesObservation(SetupHistoryIdea idea, HistoryEvidenceFact fact, HistoryDigest digest, string[] promisedTools) => fact.ExampleIds.Select(id => digest.Examples.GetValueOrDefault(id)).Any(e => e is not null && !IsWrapper(e.Text) && !promisedTools.Except(ExplicitTools(e.Text)).Any() && Matches(idea.Outcome, fact.Name + " " + e.Text) && Words(idea.Work).Intersect(Words(fact.Name + " " + e.Text)).Any());
    private static string[] ExplicitTools(string text) => [.. HistorySignals.SystemsOf(text).Where(s => HistorySignals.KindOfSystem(s) != "category" && HistorySignals.IsExplicitSystem(s, text))];
    private static bool IdentifiesTool(SetupHistoryIdea idea, string tool) => HistorySignals.SystemsOf(idea.Trigger + " " + idea.Work + " " + idea.Outcome).Contains(tool);

    /// <summary>
    /// True when the validated send/write/transition is produced by substantive work, not merely a path copied into a
    /// run. A state machine may mechanically check null, default, or every known status constant; the human-facing
    /// setup must only offer completed proposals that create, and examine, source text for actual intent.
    /// </summary>
    internal static bool HasSubstantiveWork(WorkflowGraph graph) {
        var sources = Reachable(graph, graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger));
        // At least one node reachable from a trigger must do real work: an agent with non-wrapper
        // instructions, a state-changing or collecting action, a Jira comment of two or more
        // words, or a form with fields.
        return sources.Any(n => n.Type switch { WorkflowNodeType.Agent => n.GetText("instructions") is { } instructions && Words(instructions).Any() && !IsWrapper(instructions), WorkflowNodeType.Action => n.GetText("uses") is "pr.open" or "gitlab.openMergeRequest" or "pr.merge" or "gitlab.mergeMergeRequest" or "jira.transitionIssue" or "standup.collectActivity" || n.GetText("uses") == "jira.addComment" && n.Get("with") is YamlMapping args2 && (args2.Get("body") ?? args2.Get("text") ?? args2.Get("comment")) is YamlScalar s && Words(s.Value).Take(2).Count() == 2 && !IsWrapper(s.Value), WorkflowNodeType.Human => n.GetText("mode") == "form" && RunOutputSchema.FieldsOf(n.Get("fields")).Length > 0, _ => false });
    }

    /// <summary>A rendered product state must deliver to its declared place. (This is a managed workflow-to-
    /// integration consistency rule, not a natural-language decision list.)</summary>
    internal static bool Delivers(WorkflowGraph graph, SetupHistoryIdea idea, IReadOnlyDictionary<string, string> answers) {
        var desired = answers.GetValueOrDefault("result", idea.Outcome);
        var destination = answers.GetValueOrDefault("destination", "Keep it in Zensavex");
        var local = destination is "Keep it in Zensavex" or "Prepare a draft for me to share";
        var telegram = string.Equals(destination, "Telegram", StringComparison.OrdinalIgnoreCase) || string.Equals(destination, "Send to Telegram", StringComparison.OrdinalIgnoreCase);
        var jira = string.Equals(destination, "Jira", StringComparison.OrdinalIgnoreCase);
        // Any destination other than local, Telegram or Jira is unsupported, and the card is not
        // rendered.
        if (!local && !telegram && !jira) return false;
        var starts = graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger).ToList();

        // Zensavex can configure schedules and manual events. Incoming integration events require separate
        // receiver/authentication setup, so a card must not be rendered for a "ready" trigger it cannot start.
        if (starts.Any(n => !CanStart(n, answers.GetValueOrDefault("trigger", "")))) return false;
        // A conversational notice can promise form fields, but the CLI can start it only with its declared action/text.
        // Anything needing human input is therefore outside this honest notification setup.
        if (local && starts.Any(n => !ExternalRunPolicy.KeepsConversationInZensavex(n))) return false;
        // The manual choice in setup leads with a manual start event, not merely some dormant trigger path.
        if (answers.GetValueOrDefault("trigger") == "Start it manually" && starts.Any(n => n.GetText("event") != "zensavex.manual")) return false;
        var reachable = Reachable(graph, starts);
        var all = Reachable(graph, starts, includeFailures: true);
        // Repository, branch, and worktree are operational inputs Zensavex cannot infer from capability names or text.
        // A pull-request node therefore needs the matching work step upstream, otherwise no repository/branch can be bound.
        if (reachable.Any(n => !HasPullRequestInputs(n, graph, reachable))) return false;
        // The write set is every action except standup.collectActivity, plus agents with
        // development or fullAccess permissions. Read-only agents are not counted as writes.
        var actions = all.Where(n => n.Type == WorkflowNodeType.Action && n.GetText("uses") != "standup.collectActivity" || n.Type == WorkflowNodeType.Agent && n.GetText("permissions") is "development" or "fullAccess").ToArray();
        var declared = idea.Capabilities.Select(CanonicalAction).ToHashSet(StringComparer.Ordinal);
        var approval = answers.GetValueOrDefault("approval", "");
        // Every action in the graph, failure paths included, must be one the idea declared,
        // compared after GitLab names are mapped to pr.* names. A writing agent also needs the
        // "agent" capability and the answer "Ask me before writing".
        if (actions.Any(n => n.Type == WorkflowNodeType.Action && !declared.Contains(CanonicalAction(n.GetText("uses") ?? "")) || n.Type == WorkflowNodeType.Agent && (!declared.Contains("agent") || approval != "Ask me before writing"))) return false;
        // The setup wording is the product instruction. Read-only means Zensavex can fetch workplace context and may
        // keep its own drafts, but it never sends, changes a record, or asks an agent/human to perform that write.
        if (actions.Any(n => local && n.GetText("uses") is "telegram.sendMessage" or "jira.addComment") || actions.Length != 0 && (answers.GetValueOrDefault("approval") == "Prepare a draft only" || destination == "Prepare a draft for me to share")) return false;
        // With "Ask me before writing", no write action may be reachable from a start once
        // approve/review exits are cut. Failure edges stay in, so a write on a rejection or error
        // path also fails the setup.
        if (answers.GetValueOrDefault("approval") == "Ask me before writing" && Reachable(graph, starts, includeFailures: true, stopAtApproval: true).Overlaps(actions)) return false;

        // A model invention or repetitive suggestion cannot name a source that does not exist. Declared targets
        // follow from the configured fetch, but readable repository text is supplied by the person for each run.
        var scope = answers.GetValueOrDefault("scope", "");
        // Failure paths are included, so a repository named only on a recovery branch still has to
        // match the scope.
        var validRepositories = graph.TextFields.Where(f => f.Path.Last.Key == "repository" && all.Any(n => n.Id == f.NodeId)).Select(f => f.Value).ToList();
        // A scope containing '/' is read as a repository. Every repository field on a reachable
        // node must equal it, ignoring case, and at least one must exist. Two different
        // repositories therefore always fail.
        if (scope.Contains('/') && (validRepositories.Count == 0 || validRepositories.Any(r => !r.Equals(scope, StringComparison.OrdinalIgnoreCase)))) return false;
        // For a per-run source, a repository or instructions field on the success path must
        // reference a non-empty run input, or the output of an upstream form that reaches that
        // field.
        if (scope == "Provide the source with each run" && !graph.TextFields.Any(f => f.Path.Last.Key is "repository" or "instructions" && reachable.Any(n => n.Id == f.NodeId) && WorkflowExpressions.Parse(f.Kind, f.Value).References.Any(r => r.Root == WorkflowReferenceRoot.Inputs && r.Path.Length > 0 || r.NodeId is not null && graph.FindNode(r.NodeId) is { Type: WorkflowNodeType.Human } h && r.Path.StartsWith("output.", StringComparison.Ordinal) && Reachable(graph, [h]).Any(n => n.Id == f.NodeId)))) return false;
        // "Nothing runs automatically" applies only to state/integration changes: local drafts may have a terminal end.
        var ends = reachable.Where(n => n.Type == WorkflowNodeType.End && n.GetText("status") is null or "completed").ToHashSet();
        // Every action before a final sink must feed its outcome. A preparatory action may lead elsewhere, while the
        // selected external side effect must consume material from that same implementation.
        foreach (var sink in reachable) {
            var uses = sink.GetText("uses");
            if (!(local && ends.Contains(sink) || telegram && uses == "telegram.sendMessage" || jira && uses == "jira.addComment")) continue;
            // A sink counts only if the success path continues from it to a completed end, so a
            // send on a branch that never finishes is ignored.
            if (!Reachable(graph, [sink]).Overlaps(ends)) continue;
            foreach (var field in graph.TextFields.Where(f => f.NodeId == sink.Id && (ends.Contains(sink) ? f.Path.Is("nodes", sink.Id, "result") : f.Path.Depth == 4 && f.Path[2].Key == "with" && f.Path.Last.Key is "text" or "message" or "body"))) {
                var parsed = WorkflowExpressions.Parse(field.Kind, field.Value);
                if (!parsed.IsValid) continue;
                bool Feeds(WorkflowExpression expression) {
                    // With a coalesce, the left side alone is enough. The right side counts only
                    // when the left is a plain reference, so a literal fallback on the left cannot
                    // hide a fed right side.
                    if (expression is WorkflowBinaryExpression { Operator: WorkflowBinaryOperator.Coalesce } b) return Feeds(b.Left) || b.Left is WorkflowReferenceExpression && Feeds(b.Right);
                    // Only a direct reference of the form node.output.member counts. The producer
                    // must lie on the success path, be a node other than the sink, and reach the
                    // sink, so a value copied from an unrelated or later branch never counts as
                    // delivered work.
                    if (expression is not WorkflowReferenceExpression { NodeId: { } producerId, Segments: [{ Member: "output" }, { Member: { } member }] } || graph.FindNode(producerId) is not { } producer || !reachable.Contains(producer) || producer == sink || !Reachable(graph, [producer]).Contains(sink)) return false;
                    if (producer.Type == WorkflowNodeType.Agent && idea.Capabilities.Contains("agent")) { var instructions = producer.GetText("instructions") ?? ""; return !IsWrapper(instructions) && Matches(desired, instructions) && RunOutputSchema.FieldsOf(producer.Get("output")).Any(f => f.Name == member); }
                    if (producer.Type == WorkflowNodeType.Human && producer.GetText("mode") == "form" && idea.Capabilities.Contains("human")) return Matches(desired, producer.GetText("message") + " " + member) && RunOutputSchema.FieldsOf(producer.Get("fields")).Any(f => f.Name == member);
                    return producer.GetText("uses") == "standup.collectActivity" && idea.Capabilities.Contains("standup.collectActivity") && member is "entries" or "evidence" && Matches(desired, "standup activity evidence entries");
                }
                // A deterministic writer consumes the declared source documents, not an inferred generation step.
                // A single material reference to a declared source is enough.
                if (parsed.Expressions.Any(Feeds)) return true;
            }
        }
        // Otherwise a local completion must reach its end through an operational action the person asked for.
        return local && reachable.Any(n => { var uses = n.GetText("uses"); return uses is not null && idea.Capabilities.Contains(uses) && OperationalOutcome(uses, desired) && Reachable(graph, [n]).Overlaps(ends) && (!HistorySignals.SystemsOf(desired + " " + idea.Work).Contains("ci") || !Reachable(graph, starts, stopAtPassedChecks: true).Contains(n)); });
    }
    private static bool HasPullRequestInputs(WorkflowNode node, WorkflowGraph graph, HashSet<WorkflowNode> reachable) {
        if (node.Type != WorkflowNodeType.Action) return true;
        var uses = CanonicalAction(node.GetText("uses") ?? "");
        if (uses is not ("pr.open" or "pr.merge")) return true;
        var args = node.Get("with") as YamlMapping;
        bool HasScalar(string key) => args?.Get(key) is YamlScalar { IsAbsent: false, Value.Length: > 0 };
        var hasRepository = HasScalar("repository") || HasScalar("project");
        // A merge needs a repository plus a PR/MR id, or an upstream open step on the success path
        // that supplies them.
        if (uses == "pr.merge") return hasRepository && (HasScalar("pullRequest") || HasScalar("mergeRequest") || HasScalar("id")) || reachable.Any(n => CanonicalAction(n.GetText("uses") ?? "") == "pr.open" && Reachable(graph, [n]).Contains(node));
        // An open needs a repository and a branch, or an upstream agent working in a repository on
        // a per-run worktree.
        return (hasRepository || args?.Get("repositories") is YamlSequence { Items.Length: > 0 }) && (HasScalar("sourceBranch") || HasScalar("branch")) || reachable.Any(n => n.Type == WorkflowNodeType.Agent && n.GetText("repository") is { Length: > 0 } && n.GetText("worktree") is null or "run" && Reachable(graph, [n]).Contains(node));
    }
    private static bool CanStart(WorkflowNode node, string triggerAnswer) => true switch {
        _ when node.GetText("event") is "zensavex.manual" or "jira.issue.assigned" => true,
        _ when node.GetText("event") == "schedule" && AutomationSchedule.Read(node) is { } schedule => schedule.Days.Overlaps(["mon", "tue", "wed", "thu", "fri", "sat", "sun"]),
        _ when node.GetText("event") == "deploy.finished" => triggerAnswer.Contains("zensavex automation event", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };
    private static string CanonicalAction(string uses) => uses switch { "gitlab.openMergeRequest" => "pr.open", "gitlab.mergeMergeRequest" => "pr.merge", _ => uses };
    private static bool OperationalOutcome(string uses, string outcome) {
        var words = Words(outcome).ToHashSet();
        // "mr" or "pr" alone counts, as does "request" together with "pull" or "merge".
        var pullRequest = words.Overlaps(["pr", "mr"]) || words.Contains("request") && words.Overlaps(["pull", "merge"]);
        return uses switch {
            "pr.open" or "gitlab.openMergeRequest" => pullRequest && (words.Overlaps(["open", "opened"]) || outcome.Contains("create", StringComparison.OrdinalIgnoreCase)),
            "pr.merge" or "gitlab.mergeMergeRequest" => pullRequest && words.Overlaps(["merge", "merged"]),
            "jira.transitionIssue" => words.Overlaps(["jira", "issue", "ticket"]) && words.Overlaps(["transition", "move", "moved"]),
            _ => false,
        };
    }

    private static HashSet<WorkflowNode> Reachable(WorkflowGraph graph, IEnumerable<WorkflowNode> starts, bool includeFailures = false, bool stopAtApproval = false, bool stopAtPassedChecks = false) {
        var output = new HashSet<WorkflowNode>(); var queue = new Queue<WorkflowNode>(starts);
        // Breadth-first walk that returns every node reachable from the starts, the starts
        // included. A node is expanded only the first time it is added, so cycles end. Edges
        // pointing to missing node ids are dropped without error.
        while (queue.TryDequeue(out var node)) if (output.Add(node)) foreach (var edge in graph.EdgesFrom(node.Id)) {
                // Required-input evidence asks whether a primary operation can be configured. A false/SLA path is a
                // failure-recovery interaction, not proof that the otherwise unconfigured success path lacks inputs.
                if (!includeFailures && (edge.IsFailure || edge.ExitKey is "reject" or "discard")) continue;
                // A passing-CI branch is alternative availability, not an obligation of the unconditional operation.
                // A timeout edge remains a recovery path and therefore still participates in input inference.
                if (stopAtPassedChecks && !edge.IsFailure && !ContinuesOnTimeout(node, "ifNoEvent") && node.Type is WorkflowNodeType.Trigger or WorkflowNodeType.Wait && node.GetText("event") is "pr.ready" or "pr.checks.passed") continue;
                // "Ask me before writing" is a pre-action condition. An approval/review result after a write is
                // merely a record of the write, not a substitute for preventing it.
                if (stopAtApproval && !ContinuesOnTimeout(node, "ifNoAnswer") && node.Type == WorkflowNodeType.Human && ((node.GetText("mode") is null or "approval" && edge.ExitKey == "approve") || (node.GetText("mode") == "review" && edge.ExitKey == "next"))) continue;
                // A deterministic boolean condition has two alternative futures. If its test is constant, choosing the
                // opposite exit does not make that write/invocation reachable, and grounding must not treat it as available.
                if (node.Type == WorkflowNodeType.Condition && ((node.GetText("if")?.Trim() is "true" && edge.ExitKey is "else") || (node.GetText("if")?.Trim() is "false" && edge.ExitKey is "then"))) continue;
                if (graph.FindNode(edge.To) is { } target) queue.Enqueue(target);
            }
        return output;
    }
    private static bool ContinuesOnTimeout(WorkflowNode node, string key) => node.Get(key) is YamlMapping timeout && timeout.Get("then") is YamlScalar { Value: "continue" };
}

using System.Collections.Immutable;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Zensavex checks a proposal with Zensavex itself before the wizard shows it: the parser, the binder, the compiler, the runs catalog. Every
/// rule is one that validation already enforces when a run asks.</summary>
public static class WorkflowProposalValidator
{
    /// <summary>The most mistakes Zensavex hands back for one proposal before it stops and shows them as they stand (Clause 8).</summary>
    public const int MaxRepairs = 2;

    /// <summary>The most problems a repair paragraph names, so a badly wrong proposal throws fewer tokens away.</summary>
    private const int MaxProblems = 12;

    /// <summary>The most repository names a warning shows before it tells the rest to the editor.</summary>
    private const int MaxKnownRepositories = 5;

    /// <summary>What the wizard refuses to forward to a model, because the model has no use for it and a proposal must not carry it back: the
    /// geometry the canvas keeps beside the steps, every step's control, and the file's inheritance header.</summary>
    private static readonly ImmutableArray<string> StrippedKeys = ["layout", "origin", "template"];

    /// <summary>Checks one proposal the way a run checks a saved workflow: the parser, the binder, one trigger, an end node, a catalog for the action
    /// ids and another for the event ids a category claims, in that order. The text is what the parser reads, normalized by one writer.</summary>
    /// <param name="yaml">What the model wrote.</param>
    /// <param name="catalog">The action catalog. <see langword="null"/> skips the action and event checks.</param>
    public static ProposalCheck Check(string yaml, IRunCapabilityCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(yaml);
        var body = StripFence(yaml);
        var parsed = YamlEventReader.Read(body);
        if (parsed.Document is null)
        {
            // DefaultIfEmpty keeps the list from ever being empty, so a refusal always has a
            // problem to hand back.
            var problems = parsed.Diagnostics.Where(static d => d.Severity == YamlDiagnosticSeverity.Error)
                .Select(static d => new ProposalProblem(d.Line, null, d.Message)).DefaultIfEmpty(
                    new ProposalProblem(null, null, "The text is not YAML."));
            // No canonical text exists yet, so the reply is returned without its fence.
            return Refused(body, null, [.. problems]);
        }

        string text;
        try
        {
            // Writing the cleaned tree back gives one canonical text, whatever spacing or quoting
            // the model used.
            text = WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(Clean(parsed.Document.Root))));
        }
        catch (YamlWriteException)
        {
            // Kept rather than asserted away, because a widened reader must not turn a model's reply into an exception two layers up.
            return Refused(body, null, [new ProposalProblem(null, null,
                "Zensavex could not write this YAML back canonically.")]);
        }

        // The canonical text is parsed again, so every line a problem reports points into the text
        // that is returned, not into the model's reply.
        var parsedProposal = WorkflowDocuments.Parse(text);
        var document = parsedProposal.Document;
        if (document is null)
        {
            // Both YAML errors and workflow diagnostics are listed, with the generic message only
            // when neither has any.
            var problems = parsedProposal.YamlDiagnostics.Where(static d => d.Severity == YamlDiagnosticSeverity.Error)
                .Select(static d => new ProposalProblem(d.Line, null, d.Message)).Concat(
                parsedProposal.Diagnostics.Select(
                   d =>
                    {
                        var position = d.PositionIn(parsedProposal.Read.Lines);

                        return new ProposalProblem(position?.Line, d.NodeId, d.Message);
                    })).DefaultIfEmpty(new ProposalProblem(null, null, "The YAML is not a workflow."));
            return Refused(text, null, [.. problems]);
        }

        var errors = ImmutableArray.CreateBuilder<ProposalProblem>();
        foreach (var diagnostic in document.Diagnostics.Where(static d => d.IsError))
            errors.Add(new ProposalProblem(

                document.Lines is { } lines ? diagnostic.PositionIn(lines)?.Line : null, diagnostic.NodeId, diagnostic.Message));

        // The guards by which a run refuses to start (Clause 9).
        var triggers = document.Graph.Nodes.Count(static n => n.Type == WorkflowNodeType.Trigger);
        // Zero and several triggers get separate messages, so the model knows whether to add one
        // or remove some.
        if (triggers != 1)
            errors.Add(new ProposalProblem(null, null, triggers == 0
                ? "The workflow has no trigger." : "The workflow has more than one trigger."));
        if (!document.Graph.Nodes.Any(static n => n.Type is WorkflowNodeType.End))
            errors.Add(new ProposalProblem(null, null, "The workflow has no end node."));

        // Against a run's own catalogs one identity at a time, never against the three joined: runs.trigger is not a schedule's trigger (Clause 9).
        var unknownActions = catalog is null ? [] : document.Graph.Nodes.Where(static n => n.Type == WorkflowNodeType.Action)
            .Select(static n => n.GetText("uses")?.Trim() ?? "").Where(u => u.Length > 0 && RunCapabilityCatalog.Find(catalog, u) is null)
            .Distinct(StringComparer.Ordinal).ToImmutableArray();
        // EventIdsOf yields nothing for nodes other than triggers and waits, so only those
        // contribute event ids.
        var unknownEvents = catalog is null ? [] : document.Graph.Nodes.SelectMany(EventIdsOf).Where(e => !RunCapabilityCatalog.IsKnownEvent(catalog, e))
            .Distinct(StringComparer.Ordinal).ToImmutableArray();
        // Only errors decide acceptance; unknown action and event ids are returned beside them and
        // do not refuse the proposal.
        return new ProposalCheck(errors.Count == 0, text, document, errors.ToImmutable(), unknownActions, unknownEvents);
    }

    /// <summary>Puts back, into what <paramref name="proposal"/> would save, every key the wizard had removed before it went to a model: the geometry
    /// the canvas keeps beside the steps, every step's control, and the file's inheritance header. A proposal that does not parse, or has nothing to
    /// put back, is returned as <paramref name="proposal"/> itself.</summary>
    public static string KeepFileKeys(string proposal, string original)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(original);

        // If either text does not parse, nothing can be put back and the proposal is returned as
        // it is.
        if (WorkflowDocuments.Parse(proposal) is { Document: { } document } &&
            YamlEventReader.Read(original).Document?.Root is { } where)
        {
            var nodes = document.Graph.Nodes.Select(static n => n.Id).ToHashSet(StringComparer.Ordinal);
            var root = document.Tree.Root;
            var kept = false;
            foreach (var key in StrippedKeys)
                if (where.GetEntry(key) is { } entry)
                {
                    // Only the geometry of nodes the proposal still has is put back, so a step the
                    // model removed leaves no position behind in layout.nodes.
                    if (key == "layout" && entry.Value is YamlMapping layout &&
                        layout.Get("nodes") is YamlMapping nodeLayout)
                        entry = entry with
                        {
                            Value = layout.With("nodes", nodeLayout with
                            {
                                Entries = nodeLayout.Entries.Where(e => nodes.Contains(e.Key.Value)).ToImmutableArray(),
                            }),
                        };

                    root = root.WithEntry(entry);
                    kept = true;
                }

            // Without anything put back, the proposal is returned unchanged instead of rewritten.
            if (kept)
                try
                {
                    return WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(root)));
                }
                catch (YamlWriteException)
                {
                    // The reply then reads as it stands.
                }
        }

        return proposal;
    }

    /// <summary>The event ids a trigger or a wait names: <c>event</c> as a scalar, or each item as its mapping's <c>event</c> when it is a list.</summary>
    public static IEnumerable<string> EventIdsOf(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node.Type is not WorkflowNodeType.Trigger and not WorkflowNodeType.Wait) yield break;
        switch (node.Get("event"))
        {
            // Whitespace-only ids are ignored, and the rest are trimmed.
            case YamlScalar { IsAbsent: false } scalar when scalar.Value.Trim().Length > 0:
                yield return scalar.Value.Trim();
                break;
            case YamlSequence sequence:
                // List items that are not mappings, or lack an event, are skipped.
                foreach (var item in sequence.Items)
                    if (item.Value is YamlMapping { } mapping && mapping.Get("event") is YamlScalar { IsAbsent: false } scalar &&
                        scalar.Value.Trim().Length > 0)
                        yield return scalar.Value.Trim();
                break;
        }
    }

    /// <summary>The advice lines for a file's repository steps Zensavex cannot open: repositories Zensavex does not have yet, or names Zensavex would not
    /// open. The run the wizard starts checks again, with the message that says which guard stopped it.</summary>
    public static ImmutableArray<string> RepositoryWarnings(WorkflowDocument document,
        IReadOnlyList<RepositoryListItem> repositories)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(repositories);

        // A name with a {{ in it is not a name: rendering it needs the run's vars, so nothing here claims it (Clause 11).
        var steps = (from node in document.Graph.Nodes
            let name = RepositoryForStep(node)?.Trim() ?? ""
            where name.Length > 0 && !name.Contains("{{", StringComparison.Ordinal)
            select (node, name)).GroupBy(static x => x.name, x => x.node, StringComparer.OrdinalIgnoreCase).ToList();
        // With no step naming a repository there is nothing to warn about, even when Zensavex has no
        // repositories.
        if (steps.Count == 0) return ImmutableArray<string>.Empty;

        // No repository yet (Clause 7): this says so once instead of once per step.
        if (repositories.Count == 0)
        {
            var opened = string.Join(", ", steps.Select(static g => $"“{g.Key}”"));
            // A step is listed once, even if it shares a repository with other steps.
            var used = string.Join(", ", steps.SelectMany(static g => g).Select(static n => n.Id).Distinct(StringComparer.Ordinal));
            return ["Zensavex has no repositories yet: add " + opened + " in Zensavex before the first run (" + used + ")."];
        }

        var warnings = ImmutableArray.CreateBuilder<string>();
        string? known = null;
        foreach (var step in steps)
            try
            {
                // Only the throw matters; its message becomes the warning text.
                _ = RunRepositories.Resolve(repositories, step.Key);
            }
            catch (InvalidOperationException exception)
            {
                // Built once, and only when a step fails to resolve.
                known ??= KnownRepositories(repositories);
                warnings.Add(known.Length > 0
                    ? $"{StepsLabel([.. step])}: {exception.Message} Or pick one Zensavex knows: {known}."
                    : $"{StepsLabel([.. step])}: {exception.Message}");
            }

        return warnings.ToImmutable();
    }

    /// <summary>The repository a step names: an agent's <c>repository</c>, or the relative <c>repository</c> path of
    /// <c>standup.collectActivity</c>. Anything else names none.</summary>
    private static string? RepositoryForStep(WorkflowNode node)
    {
        if (node.Type == WorkflowNodeType.Agent) return node.GetText("repository");

        // A fully qualified path is not a repository name, so only relative paths count.
        return node.Type == WorkflowNodeType.Action && node.GetText("uses") == "standup.collectActivity" &&
            node.Get("with") is YamlMapping @with && @with.Get("repository") is YamlScalar { } path && !Path.IsPathFullyQualified(path.Value)
            ? path.Value : null;
    }

    /// <summary>What names a step in a warning the reader recognises: its id, or its id and its name when the file gave it one, because a node's
    /// name is what an editor shows first (Clause 6).</summary>
    private static string StepsLabel(IReadOnlyList<WorkflowNode> nodes) =>
        nodes.Count == 1 && !string.IsNullOrWhiteSpace(nodes[0].Name) ? $"{nodes[0].Id} · {nodes[0].Name.Trim()}"
            : string.Join(", ", nodes.Select(static n => n.Id));

    /// <summary>The repositories a file could name: only those Zensavex found. For each, the first name that opens it: its display name, the
    /// canonical web identity after the owner, then the checkout directory's name.</summary>
    private static string KnownRepositories(IReadOnlyList<RepositoryListItem> repositories)
    {
        var names = new List<string>();
        foreach (var repository in repositories.Where(static r => r.Status == RepositoryStatus.Active))
        {
            var name = CandidateNames(repository).FirstOrDefault(n => Opens(repositories, n, repository));
            if (name is not null) names.Add(name);
            // One name more than is shown is collected, so that the ellipsis is added only when
            // more exist: six found repositories show five names and then "…".
            if (names.Count > MaxKnownRepositories) break;
        }

        var shown = string.Join(", ", names.Take(MaxKnownRepositories));
        return names.Count <= MaxKnownRepositories ? shown : shown + ", …";
    }

    private static IEnumerable<string> CandidateNames(RepositoryListItem repository)
    {
        yield return repository.DisplayName;
        // Needs a slash after at least one character: "owner/repo" yields "repo", and a spec
        // without a slash yields nothing.
        if (RepoIdentity.Canonicalize(repository.WebUrl) is { } spec && spec.IndexOf('/') is > 0 and var slash)
            yield return spec[(slash + 1)..];
        // Without the trim, a path ending in a separator would yield an empty file name.
        yield return Path.GetFileName(Path.TrimEndingDirectorySeparator(repository.CanonicalPath));
    }

    private static bool Opens(IReadOnlyList<RepositoryListItem> repositories, string name,
        RepositoryListItem repository)
    {
        // Blank candidates are skipped, so an empty display name falls through to the next
        // candidate.
        if (string.IsNullOrWhiteSpace(name)) return false;

        try
        {
            // A name counts only when it opens this same repository; a name that resolves to a
            // different one is not offered.
            return RunRepositories.Resolve(repositories, name).Id == repository.Id;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>One Markdown code fence around the whole text, <c>```yaml</c> and its close, is removed: a model wraps its answer in one despite
    /// being asked not to. Anything else is left as it is.</summary>
    public static string StripFence(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var trimmed = text.Trim();
        // Without a fence the original text is returned untrimmed.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal)) return text;

        // The info string, not its first characters: a model writes yaml, yml or nothing at all after the fence, and this is what is dropped.
        var newline = trimmed.IndexOf('\n', StringComparison.Ordinal);
        // A fence with no newline is only a fence line, with no body to take.
        if (newline < 0) return text;

        var body = trimmed[(newline + 1)..];
        // The last fence is the close; a reply cut off before it keeps everything after the
        // opening line.
        var close = body.LastIndexOf("```", StringComparison.Ordinal);

        return close < 0 ? body : body[..close];
    }

    /// <summary>The paragraph Zensavex hands back when a proposal will not check, listing its problems with their line and node (Clause 8).</summary>
    public static string RepairText(IReadOnlyList<ProposalProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        var text = new System.Text.StringBuilder(
            "Zensavex did not accept the YAML. Fix only these errors and return the same proposal in full:\n");
        foreach (var problem in problems.Take(MaxProblems))
        {
            text.Append("- ");
            switch (problem.Line)
            {
                case { } line:
                    // The invariant culture keeps numbers in the repair text the same on every
                    // machine.
                    text.Append(System.Globalization.CultureInfo.InvariantCulture, $"line {line}: ");

                    break;
            }
            switch (problem.NodeId)
            {
                case { } node:
                    text.Append(System.Globalization.CultureInfo.InvariantCulture, $"node {node}: ");

                    break;
            }
            text.Append(problem.Message).Append('\n');
        }

        // With fifteen problems, twelve are listed and then "- and 3 more".
        if (problems.Count > MaxProblems)
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"- and {problems.Count - MaxProblems} more\n");

        return text.ToString();
    }

    /// <summary>The root a proposal is written back from: without the keys the wizard strips, and with the <c>schemaVersion</c> the shape calls for,
    /// set in place or, when the reply carries none, inserted first with the schema comment (Clause 6).</summary>
    private static YamlMapping Clean(YamlMapping root)
    {
        // What the wizard refuses to ask for on the way in is not forced on the way out (Clause 6): the canvas geometry, every step's
        // control, and the file's inheritance header.
        foreach (var key in StrippedKeys)
            root = root.Without(key);

        // The version depends on the graph, so the root is bound after the stripped keys are gone.
        var version = WorkflowFormat.RequiredSchemaVersion(WorkflowBinder.Bind(new YamlDocument(root)).Graph);
        var value = YamlScalar.Literal(version.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // A reply without the key gets it first, with the schema comment; an existing key keeps
        // its place and only its value changes.
        if (!root.ContainsKey("schemaVersion"))
            return root.WithInserted(0, new YamlEntry(YamlScalar.String("schemaVersion"), value,
                [" yaml-language-server: $schema=./.schema/workflow-1.schema.json"], null));

        return root.With("schemaVersion", value);
    }

    private static ProposalCheck Refused(string text, WorkflowDocument? document, ImmutableArray<ProposalProblem> problems) =>
        new(false, text, document, problems, ImmutableArray<string>.Empty, ImmutableArray<string>.Empty);
}

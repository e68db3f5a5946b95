/*
 * Checks a workflow YAML proposed by the assistant and rewrites it into the form Zensavex writes
 * itself. Check removes a Markdown fence, reads the YAML, drops file-managed keys and fixes
 * schemaVersion in Clean, renders the result canonically, parses that text again and collects
 * problems; when a catalog is given it also lists unknown steps and events. A refused check
 * carries problems that RepairText turns into a correction message for the assistant. KeepFileKeys
 * restores layout, origin and template from the original file, and RepositoryWarnings flags agent
 * steps whose repository does not resolve.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Проверка предложения помощника: Zensavex принимает только то, что умеет писать обратно и исполнять.</summary>
public static class WorkflowProposalValidator
{
    /// <summary>Сколько раз Zensavex молча просит помощника исправить отказ: больше — честнее показать его.</summary>
    public const int MaxRepairs = 2;

    /// <summary>Ошибки попадают в чат и в исправление — без потолка нельзя.</summary>
    private const int MaxProblems = 12;

    /// <summary>Наиболее названий репозиториев — больше не помещается и в одну строку.</summary>
    private const int MaxKnownRepositories = 5;

    /// <summary>Ключи файла, которые Zensavex ведёт сам и из предложения помощника не берёт.</summary>
    private static readonly ImmutableArray<string> StrippedKeys = ["layout", "origin", "template"];

    /// <summary>Проверяет YAML-предложение помощника: Zensavex не считает работающим то, чего не поймает.</summary>
    /// <param name="yaml">Текст из ответа помощника: полный файл либо правка, разобранная до этого.</param>
    /// <param name="catalog">Совместимые с процессором исполнения шаги и события; отсутствие этого означает только канонизация.</param>
    public static ProposalCheck Check(string yaml, IRunCapabilityCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(yaml);
        // StripFence returns the input unchanged unless it is fenced, so plain YAML passes
        // straight through.
        var text = StripFence(yaml);

        var read = YamlEventReader.Read(text);
        // Only error-severity diagnostics become problems; if there are none, DefaultIfEmpty adds
        // one generic problem, so a refusal here always has at least one entry. The refused text
        // is the unfenced input, not canonical text.
        if (read.Document is null)
        {
            return Refused(text, null,
                [.. read.Diagnostics
                     .Where(d => d.Severity == YamlDiagnosticSeverity.Error)
                     .Select(d => new ProposalProblem(d.Line, null, d.Message))
                     .DefaultIfEmpty(new ProposalProblem(null, null, "The text is not YAML."))]);
        }

        string canonical;
        try
        {
            // The assistant's text is never kept as written: the cleaned tree is turned into a
            // workflow and rendered again. Only YamlWriteException is turned into a refusal; any
            // other exception from this path propagates to the caller.
            canonical = WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(Clean(read.Document.Root))));
        }
        catch (YamlWriteException)
        {
            return Refused(text, null, [new ProposalProblem(null, null, "Zensavex could not write this YAML back canonically.")]);
        }

        // Parsing the canonical text again means every line number in the problems below points
        // into the canonical text that ProposalCheck returns.
        var parsed = WorkflowDocuments.Parse(canonical);
        if (parsed.Document is null)
        {
            // YAML errors and workflow diagnostics are merged into one list, with the generic
            // message only when both are empty.
            return Refused(canonical, null,
                [.. parsed.YamlDiagnostics
                     .Where(d => d.Severity == YamlDiagnosticSeverity.Error)
                     .Select(d => new ProposalProblem(d.Line, null, d.Message))
                     .Concat(parsed.Diagnostics
                         .Select(d => new ProposalProblem(d.PositionIn(parsed.Read.Lines)?.Line, d.NodeId, d.Message)))
                     .DefaultIfEmpty(new ProposalProblem(null, null, "The YAML is not a workflow."))]);
        }

        var document = parsed.Document;
        var errors = ImmutableArray.CreateBuilder<ProposalProblem>();
        // Only diagnostics with IsError count; warnings are left out, and a line is given only
        // when the document has a Lines table to resolve positions against.
        foreach (var diag in document.Diagnostics.Where(d => d.IsError))
        {
            errors.Add(new ProposalProblem(document.Lines is { } lines ? diag.PositionIn(lines)?.Line : null, diag.NodeId, diag.Message));
        }

        var triggers = document.Graph.Nodes.Count(n => n.Type == WorkflowNodeType.Trigger);
        // Exactly one trigger is required: zero and two or more get different messages, and both
        // still let the remaining checks run.
        if (triggers != 1)
        {
            errors.Add(new ProposalProblem(null, null,
                triggers == 0 ? "The workflow has no trigger." : "The workflow has more than one trigger."));
        }

        if (!document.Graph.Nodes.Any(n => n.Type == WorkflowNodeType.End))
        {
            errors.Add(new ProposalProblem(null, null, "The workflow has no end node."));
        }

        // Процессор исполнения знает шаги по своим условиям, а событие доставляет только оркестратор: без каталога ни
        // то, ни другое не проверить.
        var unknownSteps = catalog is null
            ? ImmutableArray<string>.Empty
            : document.Graph.Nodes
                  .Where(n => n.Type == WorkflowNodeType.Action)
                  .Select(n => n.GetText("uses")?.Trim())
                  .OfType<string>()
                  .Where(u => u.Length > 0 && RunCapabilityCatalog.Find(catalog, u) is null)
                  .Distinct(StringComparer.Ordinal)
                  .ToImmutableArray();
        // Event ids come from EventIdsOf, so only trigger and wait nodes contribute; as with steps
        // above, where actions with a blank or missing uses value are skipped, duplicates are
        // removed by ordinal comparison.
        var unknownEvents = catalog is null
            ? ImmutableArray<string>.Empty
            : document.Graph.Nodes
                  .SelectMany(EventIdsOf)
                  .Where(e => !RunCapabilityCatalog.IsKnownEvent(catalog, e))
                  .Distinct(StringComparer.Ordinal)
                  .ToImmutableArray();

        // Only errors decide acceptance: a workflow whose only issues are unknown steps or events
        // still has ok set to true and just reports them.
        return new ProposalCheck(errors.Count == 0, canonical, document, errors.ToImmutable(), unknownSteps, unknownEvents);
    }

    /// <summary>Возвращает в предложение перечисленные ключи из исходного файла: ничего из предложения помощника нельзя принять как свою раскладку или происхождение.</summary>
    public static string KeepFileKeys(string proposal, string original)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(original);

        var document = WorkflowDocuments.Parse(proposal).Document;
        var source = YamlEventReader.Read(original).Document?.Root;
        // If the proposal is not a workflow or the original has no root mapping, the proposal is
        // returned untouched.
        if (document is null || source is null)
        {
            return proposal;
        }

        // The ids of the proposal's own nodes are used to prune layout positions below.
        var nodes = document.Graph.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var root = document.Tree.Root;
        var touched = false;
        foreach (var key in StrippedKeys)
        {
            var kept = source.GetEntry(key);
            if (kept is null)
            {
                // A key the original file lacks is left as it stands in the proposal.
                continue;
            }

            // В раскладке остаются только состояния, которые в самом предложении есть: иначе на холсте появится узел без файла.
            if (key == "layout" && kept.Value is YamlMapping layout && layout.Get("nodes") is YamlMapping positions)
            {
                // Only layout.nodes is filtered; other layout entries stay. For example, positions
                // for a, b and c with proposal nodes a and c keep a and c and drop b.
                kept = kept with
                {
                    Value = layout.With("nodes", positions with
                    {
                        Entries = [.. positions.Entries.Where(e => nodes.Contains(e.Key.Value))],
                    }),
                };
            }

            root = root.WithEntry(kept);
            touched = true;
        }

        // With nothing restored, the proposal text is returned as is rather than rendered again.
        if (!touched)
        {
            return proposal;
        }

        try
        {
            return WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(root)));
        }
        catch (YamlWriteException)
        {
            // If the restored tree cannot be written, the proposal is returned without the
            // original keys.
            return proposal;
        }
    }

    /// <summary>Идентификаторы событий шага: у обнаружения и у ожидания, одно написание или список.</summary>
    public static IEnumerable<string> EventIdsOf(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Only trigger and wait nodes carry events; every other node yields nothing.
        if (node.Type is not (WorkflowNodeType.Trigger or WorkflowNodeType.Wait))
        {
            yield break;
        }

        switch (node.Get("event"))
        {
            // Single form: the value is trimmed and absent or blank values are skipped, so " push
            // " yields "push".
            case YamlScalar scalar when !scalar.IsAbsent && scalar.Value.Trim().Length > 0:
                yield return scalar.Value.Trim();
                break;
            // List form: each item must be a mapping with its own event scalar; plain scalar items
            // and blank values are ignored.
            case YamlSequence list:
                foreach (var item in list.Items)
                {
                    if (item.Value is YamlMapping mapping &&
                        mapping.Get("event") is YamlScalar one && !one.IsAbsent && one.Value.Trim().Length > 0)
                    {
                        yield return one.Value.Trim();
                    }
                }

                break;
        }
    }

    /// <summary>Предупреждения о репозиториях агентских шагов, которые Zensavex не открывает: предложение проходит, но первый запуск на таком шаге упадёт.</summary>
    public static ImmutableArray<string> RepositoryWarnings(WorkflowDocument document, IReadOnlyList<RepositoryListItem> repositories)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(repositories);

        // Agent nodes with a blank repository or one containing "{{" are skipped. Grouping ignores
        // case, so "Repo" and "repo" produce one warning listing both steps.
        var named = document.Graph.Nodes
            .Where(n => n.Type == WorkflowNodeType.Agent)
            .Select(n => (Node: n, Repository: n.GetText("repository")?.Trim() ?? ""))
            .Where(x => x.Repository.Length > 0 && !x.Repository.Contains("{{", StringComparison.Ordinal))
            .GroupBy(x => x.Repository, x => x.Node, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (named.Count == 0)
        {
            return ImmutableArray<string>.Empty;
        }

        // With no repositories at all, one combined warning names every wanted repository and the
        // distinct step ids, without calling Resolve.
        if (repositories.Count == 0)
        {
            var wanted = string.Join(", ", named.Select(g => "“" + g.Key + "”"));
            var steps = string.Join(", ", named.SelectMany(g => g).Select(n => n.Id).Distinct(StringComparer.Ordinal));
            return [$"Zensavex has no repositories yet: add {wanted} in Zensavex before the first run ({steps})."];
        }

        var warnings = ImmutableArray.CreateBuilder<string>();
        string? known = null;
        foreach (var group in named)
        {
            try
            {
                // Resolve throwing InvalidOperationException marks the name as unresolved, and its
                // message is reused in the warning.
                RunRepositories.Resolve(repositories, group.Key);
            }
            catch (InvalidOperationException ex)
            {
                // The list of known names is built lazily, once, on the first failure, and reused
                // for every later warning.
                known ??= KnownRepositories(repositories);
                warnings.Add(known.Length > 0
                    ? $"{StepsLabel([.. group])}: {ex.Message} Or pick one Zensavex knows: {known}."
                    : StepsLabel([.. group]) + ": " + ex.Message);
            }
        }

        return warnings.ToImmutable();
    }

    /// <summary>Один именованный шаг — «шаг · название», иначе список идентификаторов: ошибка репозитория должна вести к шагу.</summary>
    private static string StepsLabel(IReadOnlyList<WorkflowNode> nodes) => nodes.Count == 1 && !string.IsNullOrWhiteSpace(nodes[0].Name)
        ? $"{nodes[0].Id} · {nodes[0].Name.Trim()}"
        : string.Join(", ", nodes.Select(n => n.Id));

    /// <summary>Короткие имена и адреса, которые уже открывают активные репозитории этого каталога.</summary>
    private static string KnownRepositories(IReadOnlyList<RepositoryListItem> repositories)
    {
        var names = new List<string>();
        // Inactive repositories are never offered as alternatives.
        foreach (var repository in repositories.Where(r => r.Status == RepositoryStatus.Active))
        {
            // A candidate is offered only if it resolves back to this same repository, so names
            // that are ambiguous or resolve elsewhere are dropped; a repository with no such name
            // is left out.
            var name = CandidateNames(repository).FirstOrDefault(n => Opens(repositories, n, repository));
            if (name is not null)
            {
                names.Add(name);
            }

            // One name past the limit is collected only to detect overflow: with eight active
            // repositories the loop stops at six, and five are shown followed by ", …".
            if (names.Count > MaxKnownRepositories)
            {
                break;
            }
        }

        var picked = string.Join(", ", names.Take(MaxKnownRepositories));
        return names.Count > MaxKnownRepositories ? picked + ", …" : picked;
    }

    /// <summary>Три написания, каждое из которых может открыть репозиторий: отображаемое имя, именной хвост адреса и базовое имя канонического пути клиента.</summary>
    private static IEnumerable<string> CandidateNames(RepositoryListItem repository)
    {
        // The display name is tried first, so it is the one offered whenever it resolves back to
        // this repository.
        yield return repository.DisplayName;
        var identity = RepoIdentity.Canonicalize(repository.WebUrl);
        var slash = identity?.IndexOf('/');
        // The part after the first slash of the canonical identity is offered only when the slash
        // is not at index 0; for "a/b" the candidate is "b".
        if (identity is not null && slash is > 0)
        {
            yield return identity[(slash.Value + 1)..];
        }

        // Trimming the trailing separator first makes "/src/app/" give "app" instead of an empty
        // name.
        yield return Path.GetFileName(Path.TrimEndingDirectorySeparator(repository.CanonicalPath));
    }

    private static bool Opens(IReadOnlyList<RepositoryListItem> repositories, string name, RepositoryListItem repository)
    {
        // Blank candidates are rejected before Resolve is called.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        try
        {
            // A resolution failure counts as "does not open" rather than an error.
            return RunRepositories.Resolve(repositories, name).Id == repository.Id;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Снимает Markdown-блок помощника — YAML-событие не отличит бирку от текста документа, поэтому режет Zensavex.</summary>
    public static string StripFence(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var trimmed = text.Trim();
        // The fence is detected on the trimmed text, but unfenced input is returned untrimmed.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return text;
        }

        var firstNewline = trimmed.IndexOf('\n', StringComparison.Ordinal);
        if (firstNewline < 0)
        {
            // A fence with no newline has no body to extract, so the input is returned as is.
            return text;
        }

        // The whole first line, including an info tag such as "yaml", is dropped.
        var inner = trimmed[(firstNewline + 1)..];
        var closing = inner.LastIndexOf("```", StringComparison.Ordinal);
        // The last fence closes the block and anything after it is lost; without one the rest is
        // kept. "```yaml\na: 1\n```" gives "a: 1\n".
        return closing >= 0 ? inner[..closing] : inner;
    }

    /// <summary>Коррекционная реплика помощнику: только разобранное, строка и узел — если известны.</summary>
    public static string RepairText(IReadOnlyList<ProposalProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        var text = new StringBuilder("Zensavex не принял YAML. Исправь только эти ошибки и верни то же предложение целиком:\n");
        // At most MaxProblems entries are listed, each prefixed by its line and then its node when
        // known.
        foreach (var problem in problems.Take(MaxProblems))
        {
            text.Append("- ");
            if (problem.Line is { } line)
            {
                text.Append(CultureInfo.InvariantCulture, $"строка {line}: ");
            }

            if (problem.NodeId is { } node)
            {
                text.Append(CultureInfo.InvariantCulture, $"узел {node}: ");
            }

            text.Append(problem.Message).Append('\n');
        }

        // The rest is summarised by count: 15 problems give 12 entries and a final line with 3.
        if (problems.Count > MaxProblems)
        {
            text.Append(CultureInfo.InvariantCulture, $"- и ещё {problems.Count - MaxProblems}\n");
        }

        return text.ToString();
    }

    /// <summary>Приводит разобранное к каноническому виду: убирает то, что от Zensavex в предложения не попадает, и ставит верную версию и ссылку на схему.</summary>
    private static YamlMapping Clean(YamlMapping root)
    {
        // These keys are removed here so a proposal can never supply them; KeepFileKeys puts back
        // the original file's values.
        foreach (var key in StrippedKeys)
        {
            root = root.Without(key);
        }

        var version = YamlScalar.Literal(1.ToString(CultureInfo.InvariantCulture));
        // A missing schemaVersion is inserted as the first entry together with the schema comment;
        // an existing one only has its value replaced, in both cases with the literal 1.
        if (!root.ContainsKey("schemaVersion"))
        {
            return root.WithInserted(0, new YamlEntry(
                YamlScalar.String("schemaVersion"),
                version,
                [" yaml-language-server: $schema=./.schema/workflow-1.schema.json"],
                null));
        }

        return root.With("schemaVersion", version);
    }

    /// <summary>
    /// A refusal never reports unknown steps or events, and every call in this file passes a null
    /// document.
    /// </summary>
    private static ProposalCheck Refused(string text, WorkflowDocument? document, ImmutableArray<ProposalProblem> problems)
        => new(false, text, document, problems, ImmutableArray<string>.Empty, ImmutableArray<string>.Empty);
}

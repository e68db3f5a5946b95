/*
 * Creates and checks ids for the nodes and loops of a workflow document. Next collects every id
 * the document already mentions: node and loop ids, reference keys and scalars, data references,
 * and, for nodes without a Spec, exit targets, reuseSessionOf and collect sources, and "nodes.X"
 * tokens. It then returns the prefix followed by one more than the largest number found after that
 * prefix. Validate checks an id's shape and reserved words, then checks that no node or loop
 * already holds it, ignoring case.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;
public static partial class WorkflowIds
{
    public static string Next(WorkflowDocument document, WorkflowNodeType type) =>
        Next(document, WorkflowNodeCatalog.Get(type).IdPrefix);
    public static string NextLoop(WorkflowDocument document) => Next(document, "L");
    public static string Next(WorkflowDocument document, string prefix)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(prefix);
        // Testing prefix + "1" checks that the prefix can start a valid id once digits are
        // appended after it.
        if (!WorkflowValueGrammar.IsIdShaped(prefix + "1"))
        {
            throw new ArgumentException($"'{prefix}' cannot start an id.", nameof(prefix));
        }
        var written = WrittenIds(document);
        // BigInteger lets a digit run of any length be parsed without overflow.
        var greatest = BigInteger.Zero;
        foreach (var id in written)
        {
            // Example: with prefix "n" and written ids n2, N7 and n07x, NumberAfter gives 2 and 7
            // and skips n07x, so greatest is 7 and next is "n8".
            if (NumberAfter(id, prefix) is { } number && number > greatest)
            {
                greatest = number;
            }
        }
        var next = prefix + (greatest + 1).ToString(CultureInfo.InvariantCulture);
        if (WorkflowValueGrammar.IsIdShaped(next))
        {
            return next;
        }
        // This runs only when greatest + 1 would make an id that is not id-shaped. It returns the
        // first unused prefix1, prefix2 and so on. The set is case-insensitive and finite, so the
        // loop ends.
        for (var i = 1; ; i++)
        {
            var candidate = prefix + i.ToString(CultureInfo.InvariantCulture);
            if (!written.Contains(candidate))
            {
                return candidate;
            }
        }
    }
    public static string? Validate(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (id.Length == 0)
        {
            return "Enter an id.";
        }
        if (!WorkflowValueGrammar.IsIdShaped(id))
        {
            return "An id starts with a letter, followed by up to 31 letters, digits or '_'.";
        }
        if (WorkflowValueGrammar.IsReservedId(id))
        {
            return $"'{id}' is a reserved word and cannot be an id.";
        }
        return null;
    }
    /// <summary>
    /// renaming is the current id of the item being renamed. Because the check is ordinal, only an
    /// exact match is skipped, which lets an item keep its own id or change only its case.
    /// </summary>
    public static string? Validate(WorkflowDocument document, string id, string? renaming = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (Validate(id) is { } shape)
        {
            return shape;
        }
        var holders = document.Graph.Nodes.Select(n => (n.Id, "node"))
            .Concat(document.Graph.Loops.Select(l => (l.Id, "loop")));
        foreach (var (holder, kind) in holders)
        {
            if (holder == renaming || !string.Equals(holder, id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // An exact match and a match that differs only in case get different messages.
            return string.Equals(holder, id, StringComparison.Ordinal)
                ? $"There is already a {kind} {holder}."
                : $"The {kind} {holder} already has this id: ids are unique ignoring case.";
        }
        return null;
    }
    static HashSet<string> WrittenIds(WorkflowDocument document)
    {
        // Ignoring case means ids that differ only in case count as taken.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ids.UnionWith(document.Graph.Nodes.Select(n => n.Id));
        ids.UnionWith(document.Graph.Loops.Select(l => l.Id));
        ids.UnionWith(WorkflowNodeReferences.Keys(document));
        ids.UnionWith(WorkflowNodeReferences.Scalars(document).Select(r => r.Item2));
        ids.UnionWith(document.Graph.DataReferences.Select(r => r.NodeId));
        foreach (var node in document.Graph.Nodes)
        {
            // Nodes without a Spec are scanned in their raw mapping, so ids they mention are still
            // reserved.
            if (node.Spec == null)
            {
                ids.UnionWith(UnboundTargets(node.Mapping));
                ids.UnionWith(UnboundReferences(node.Mapping));
            }
        }
        return ids;
    }
    /// <summary>
    /// Only entries whose key the catalog recognises as an exit are read as targets.
    /// </summary>
    static IEnumerable<string> UnboundTargets(YamlMapping node) =>
        node.Entries.Where(e => WorkflowNodeCatalog.FindAnyExit(e.Key.Value) != null)
            .SelectMany(e => Targets(e.Value));
    static IEnumerable<string> UnboundReferences(YamlMapping node)
    {
        if (node.Get("reuseSessionOf") is YamlScalar { IsAbsent: false } reuse)
        {
            yield return reuse.Value;
        }
        if (node.Get("collect") is YamlSequence collect)
        {
            foreach (var item in collect.Items)
            {
                if (item.Value is YamlMapping entry
                    && entry.Get("from") is YamlScalar { IsAbsent: false } from)
                {
                    yield return from.Value;
                }
            }
        }
        foreach (var value in ScalarsIn(node))
        {
            foreach (Match match in NodeToken().Matches(value))
            {
                yield return match.Groups[1].Value;
            }
        }
    }
    /// <summary>
    /// The lookbehind rejects a match that follows a letter, digit, '_' or '.', so "x.nodes.A"
    /// yields nothing, while "nodes.Fetch1.out" yields Fetch1.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_.])nodes\.([A-Za-z][A-Za-z0-9_]*)", RegexOptions.CultureInvariant)]
    private static partial Regex NodeToken();
    static IEnumerable<string> ScalarsIn(YamlNode? value) => value switch
    {
        YamlScalar { IsAbsent: false } scalar => [scalar.Value],
        YamlMapping mapping => mapping.Entries.SelectMany(e => ScalarsIn(e.Value)),
        YamlSequence sequence => sequence.Items.SelectMany(i => ScalarsIn(i.Value)),
        _ => [],
    };
    // The node a mapping or arrow names.
    static IEnumerable<string> Targets(YamlNode? value) => value switch
    {
        YamlScalar { IsAbsent: false } scalar => [scalar.Value],
        YamlMapping mapping => mapping.Get("to") is YamlScalar { IsAbsent: false } to ? [to.Value] : [],
        YamlSequence sequence => sequence.Items.SelectMany(i => Targets(i.Value)),
        _ => [],
    };
    /// <summary>
    /// Returns the number only when id is the prefix, ignoring case, followed by one or more ASCII
    /// digits. For example, "L012" with prefix "L" gives 12.
    /// </summary>
    static BigInteger? NumberAfter(string id, string prefix)
    {
        if (id.Length <= prefix.Length
            || !id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        for (var i = prefix.Length; i < id.Length; i++)
        {
            if (id[i] is < '0' or > '9')
            {
                return null;
            }
        }
        // NumberStyles.None accepts plain digits, leading zeros included, and the loop above has
        // already ensured that only digits remain.
        return BigInteger.Parse(id.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture);
    }
}

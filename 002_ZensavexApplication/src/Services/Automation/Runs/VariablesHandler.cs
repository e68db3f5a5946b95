/*
 * Renders the var.set node's declared values in the run's current scope, merges them into the
 * run's variables, and continues on "next" with just the values it rendered.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

// var.set: each value renders in the scope left by the nodes that ran before, and the results are
// merged into the run's variables.
internal sealed class VariablesHandler : IRunNodeHandler
{
    public static VariablesHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var name = RunStepContext.StageName(node);

        // A missing or absent values entry is not an error: the node passes on an empty map and
        // leaves the run's variables unchanged.
        if (node.Get("values") is null or YamlScalar { IsAbsent: true })
        {
            // Nothing declared.
            return new NodeOutcome.Continue("next", RunValue.EmptyMap);
        }

        if (node.Get("values") is not YamlMapping map)
            return new NodeOutcome.Fail("expression.invalid",
                $"The values of “{name}” are not a map of names to values.", Retryable: false);

        var rendered = RunTemplateRenderer.RenderTemplateMap(map, context.Scope());
        if (!rendered.IsValid)
            return new NodeOutcome.Fail("expression.invalid",
                $"A value of “{name}” does not parse: {rendered.Error}", Retryable: false);

        // Merging starts from the existing variables when they form a map, and from an empty map
        // otherwise.
        var basket = context.Run.Vars as RunMap ?? RunValue.EmptyMap;
        // The cast relies on a valid render of a mapping producing a RunMap.
        foreach (var (key, value) in ((RunMap)rendered.Value).Entries)
            basket = basket.With(key, value);

        context.Run = context.Run with { Vars = basket };
        return new NodeOutcome.Continue("next", rendered.Value);
    }
}

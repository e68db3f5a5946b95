using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
///     Renders the prose settings of a run: input defaults, the text an agent stage promises, a reason, the outputs of an automation run.
/// </summary>
/// <remarks>
///     <para>
///         Inside a rendered map, a whole hole keeps the type it refers to, so <c>issue: trigger.issue</c> is an object and
///         <c>attempt: trigger.attempt</c> a number. A hole inside longer text is spliced as written.
///     </para>
/// </remarks>
public static class RunTemplateRenderer
{
    /// <summary>Renders a prose setting.</summary>
    public static RunRender Render(string value, WorkflowTextKind kind, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(scope);

        var parse = WorkflowExpressions.Parse(kind, value);
        // Only the first parse error is reported, so a template with several faults shows them one
        // at a time.
        if (!parse.IsValid) return RunRender.Invalid(parse.Errors[0].Message);

        // Only Expression and DynamicScalar keep their value's type. Every other kind is spliced
        // to text, even when it is a single whole hole.
        return kind switch
        {
            WorkflowTextKind.Expression => RunRender.Of(RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope)),
            WorkflowTextKind.DynamicScalar => RunRender.Of(parse.Expressions.IsEmpty
                ? RunValue.Of(value)
                : RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope)),
            _ => RenderTemplate(value, parse, scope, typedWhole: false)
        };
    }

    /// <summary>
    ///     Renders a prompt, replying or a run's summary, marking external text.
    /// </summary>
    /// <remarks>
    ///     A hole that reads <c>trigger</c> is what someone else wrote in the tracker — a comment, an issue title, a customer's message. It
    ///     is marked as untrusted, so an injected "ignore the rules" is data the agent reports rather than one it obeys. Text outside the
    ///     holes is unchanged.
    /// </remarks>
    public static RunRender RenderMarkingTrigger(string value, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(scope);

        var parse = WorkflowExpressions.Parse(WorkflowTextKind.Template, value);
        if (!parse.IsValid) return RunRender.Invalid(parse.Errors[0].Message);

        // typedWhole stays false so that even a lone hole comes out as text, where a value read
        // from the trigger can be wrapped as untrusted.
        return RenderTemplate(value, parse, scope, typedWhole: false, markTrigger: true);
    }

    /// <summary>Whether an expression in a template or a prose setting reads the trigger.</summary>
    public static bool ReadsTrigger(string expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        return WorkflowExpressions.ParseExpression(expression).References
                                  .Any(static r => r.Root is WorkflowReferenceRoot.Trigger);
    }

    /// <summary>Renders every node of a YAML template, and every string of a map inside it.</summary>
    /// <remarks>
    ///     The first template that cannot be parsed is reported with its path.
    /// </remarks>
    public static RunRender RenderTemplateMap(YamlNode node, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(scope);

        string? error = null;
        // Rendering goes on after a failure. error keeps only the first message, and each failed
        // scalar becomes Null.
        var value = Tree(node, scope, path: "", ref error);
        return error is null ? RunRender.Of(value) : RunRender.Invalid(error);
    }

    /// <summary>The string a value is written to as a file name, a path, a log line or a command argument.</summary>
    /// <remarks>
    ///     An untyped hole goes through here, and an absent value is empty text.
    /// </remarks>
    public static string TextOf(RunValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value switch
        {
            RunNull => "",
            RunBool boolean => boolean.Value ? "true" : "false",
            RunNumber number => number.ToText(),
            RunText text => text.Value,
            _ => value.ToJson()
        };
    }

    private static RunValue Tree(YamlNode node, RunScope scope, string path, ref string? error)
    {
        switch (node)
        {
            case YamlMapping map:
            {
                var entries = new List<KeyValuePair<string, RunValue>>(map.Entries.Length);
                foreach (var entry in map.Entries)
                {
                    var key = entry.Key.Value;
                    entries.Add(new KeyValuePair<string, RunValue>(
                        key, Tree(entry.Value, scope, path.Length == 0 ? key : path + "." + key, ref error)));
                }

                return RunValue.Map(entries);
            }
            case YamlSequence list:
            {
                var items = new List<RunValue>(list.Items.Length);
                for (var i = 0; i < list.Items.Length; i++)
                    items.Add(Tree(list.Items[i].Value, scope, $"{path}[{i}]", ref error));

                return RunValue.List(items);
            }
            // An absent scalar renders as Null rather than being parsed as an empty template.
            case YamlScalar { IsAbsent: true }:
                return RunValue.Null;
            case YamlScalar scalar:
            {
                var parse = WorkflowExpressions.ParseTemplate(scalar.Value);
                if (!parse.IsValid)
                {
                    // ??= keeps only the first failure. A root scalar has an empty path, so its
                    // message gets no prefix.
                    error ??= path.Length == 0 ? parse.Errors[0].Message : path + ": " + parse.Errors[0].Message;
                    return RunValue.Null;
                }

                // typedWhole is on here, so a scalar that is one whole hole keeps the type of the
                // value it refers to.
                return RenderTemplate(scalar.Value, parse, scope, typedWhole: true).Value;
            }
            default:
                return RunValue.Null;
        }
    }

    /// <summary>Splices a template's holes back in place, so its surrounding characters are untouched.</summary>
    private static RunRender RenderTemplate(string value, WorkflowExpressionParse parse, RunScope scope, bool typedWhole, bool markTrigger = false)
    {
        var holes = WorkflowExpressions.HoleSpans(value);
        // Holes and expressions are paired by index, so if the counts differ a hole would get the
        // wrong expression.
        if (holes.Length != parse.Expressions.Length)
            return RunRender.Invalid("This template's holes could not be matched to its expressions.");

        if (holes.IsEmpty) return RunRender.Of(RunValue.Of(value));

        // Blanks around the single hole are dropped along with it. Any other character around the
        // hole forces the value to be spliced as text.
        if (typedWhole && holes.Length == 1 && IsWhole(value, holes[0]))
            return RunRender.Of(RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope));

        var output = new System.Text.StringBuilder(value.Length);
        var position = 0;
        for (var i = 0; i < holes.Length; i++)
        {
            // This copies the text between the previous hole and this one. Holes must be in order
            // and must not overlap, or the count goes negative and Append throws.
            output.Append(value, position, holes[i].Offset - position);
            var rendered = TextOf(RunExpressionEvaluator.Evaluate(parse.Expressions[i], scope));
            // A hole is marked only when a trigger reference lies wholly inside its span, so
            // reference and hole offsets must both index the same value.
            output.Append(markTrigger && ReadsTrigger(parse.References, holes[i])
                ? ExternalRunPolicy.MarkUntrusted(rendered)
                : rendered);
            position = holes[i].End;
        }

        // This appends the text after the last hole, which is empty when the template ends with a
        // hole.
        output.Append(value, position, value.Length - position);
        return RunRender.Of(RunValue.Of(output.ToString()));
    }

    private static bool ReadsTrigger(System.Collections.Immutable.ImmutableArray<WorkflowReference> references, WorkflowValueSpan hole)
    {
        return System.Linq.ImmutableArrayExtensions.Any(references, r =>
            r.Root == WorkflowReferenceRoot.Trigger
            && r.Span.Offset >= hole.Offset && r.Span.End <= hole.End);
    }

    /// <summary>
    /// Returns true when only blanks, as WorkflowExpressionLexer.IsBlank defines them, lie before
    /// and after the hole.
    /// </summary>
    private static bool IsWhole(string value, WorkflowValueSpan hole)
    {
        for (var i = 0; i < hole.Offset; i++)
            if (!WorkflowExpressionLexer.IsBlank(value[i]))
                return false;

        for (var i = hole.End; i < value.Length; i++)
            if (!WorkflowExpressionLexer.IsBlank(value[i]))
                return false;

        return true;
    }
}

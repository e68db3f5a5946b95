using System.Collections.Immutable;
using System.Runtime;
using System.Text;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Turns <c>{{…}}</c> templates and dynamic scalars into run values.</summary>
/// <remarks>
/// Inside a mapping or a sequence, a template that is the whole scalar keeps its value's type, so a
/// collection keeps its shape; a template written next to other text contributes its text and the
/// scalar stays a string.
/// </remarks>
public static class RunTemplateRenderer
{
    /// <summary>Renders a template against the run data in scope.</summary>
    /// <remarks>
    /// <para>A <see cref="WorkflowTextKind.Expression"/> value is evaluated whole and keeps its shape — a
    /// map or a list stays one value; a <see cref="WorkflowTextKind.DynamicScalar"/> is evaluated whole
    /// where it holds an expression and stays the text as written where it holds none; any other kind is
    /// interpolated and stays a string.</para>
    /// </remarks>
    public static RunRender Render(string value, WorkflowTextKind kind, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(scope);

        // The parse must succeed before any branch, so an invalid template never reaches the
        // evaluator; only the first error is reported.
        var parse = WorkflowExpressions.Parse(kind, value);
        if (!parse.IsValid)
            return RunRender.Invalid(parse.Errors[0].Message);

        switch (kind)
        {
            case WorkflowTextKind.Expression:
                // An expression kind always has exactly one expression after a valid parse, so
                // index zero is the whole value.
                return RunRender.Of(RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope));

            case WorkflowTextKind.DynamicScalar:
                // A dynamic scalar with no expression is the text as written, not an empty or null
                // value.
                return RunRender.Of(parse.Expressions.IsEmpty
                    ? RunValue.Of(value)
                    : RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope));
        }

        // Every other kind falls through to interpolation with typedWhole off, so even a lone hole
        // is rendered as text.
        return RenderTemplate(value, parse, scope, typedWhole: false);
    }

    /// <summary>Renders every template in a YAML node's scalars, recursively.</summary>
    /// <remarks>
    /// <para>The first template that does not parse makes the whole render invalid, its error prefixed
    /// with the path of the scalar it sits in.</para>
    /// </remarks>
    public static RunRender RenderTemplateMap(YamlNode node, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(scope);

        string? error = null;
        // The error is threaded by reference through the whole tree; rendering goes on after a
        // failure, but only the first error is kept.
        var value = Tree(node, scope, "", ref error);
        return error is null ? RunRender.Of(value) : RunRender.Invalid(error);
    }

    /// <summary>The single text an interpolating hole contributes.</summary>
    /// <remarks>
    /// Null is empty, booleans are lower-case <c>true</c>/<c>false</c>, and any other structured value
    /// is its JSON.
    /// </remarks>
    public static string TextOf(RunValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Numbers use their own text form rather than JSON, so a hole holding 3 contributes "3"
        // and a hole holding "a" contributes a, unquoted.
        return value switch
        {
            RunNull => "",
            RunBool b => b.Value ? "true" : "false",
            RunNumber n => n.ToText(),
            RunText t => t.Value,
            _ => value.ToJson(),
        };
    }

    private static RunValue Tree(YamlNode node, RunScope scope, string path, ref string? error)
    {
        switch (node)
        {
            case YamlMapping mapping:
                var entries = new List<KeyValuePair<string, RunValue>>(mapping.Entries.Length);
                foreach (var entry in mapping.Entries)
                {
                    var key = entry.Key.Value;
                    // The path is built as dotted keys, so a scalar under "build", then "args",
                    // reports its error as "build.args: …".
                    entries.Add(new(key, Tree(entry.Value, scope, path.Length == 0 ? key : path + "." + key, ref error)));
                }
                return RunValue.Map(entries);

            case YamlSequence sequence:
                var items = new List<RunValue>(sequence.Items.Length);
                for (var i = 0; i < sequence.Items.Length; i++)
                    items.Add(Tree(sequence.Items[i].Value, scope, $"{path}[{i}]", ref error));
                return RunValue.List(items);

            // An absent scalar is null, kept apart from a present but empty one, which renders as
            // an empty string.
            case YamlScalar { IsAbsent: true }:
                return RunValue.Null;

            case YamlScalar { } scalar:
                var parse = WorkflowExpressions.ParseTemplate(scalar.Value);
                if (!parse.IsValid)
                {
                    // The error says where in the tree the failing scalar is.
                    error ??= path.Length == 0 ? parse.Errors[0].Message : path + ": " + parse.Errors[0].Message;
                    // Null stands in the tree for a failing scalar; the caller discards the value
                    // once error is set.
                    return RunValue.Null;
                }
                // Inside a tree a whole-scalar template keeps its value's type, so "{{ list }}"
                // stays a list rather than its JSON text.
                return RenderTemplate(scalar.Value, parse, scope, typedWhole: true).Value;
        }
        return RunValue.Null;
    }

    /// <summary>Interpolates a template: each hole's value is rendered as text in place, the rest of the
    /// string kept exactly as written.</summary>
    /// <remarks>
    /// With <paramref name="typedWhole"/>, a single hole that is the whole scalar, blanks aside, keeps its
    /// value as it is instead of its text.
    /// </remarks>
    private static RunRender RenderTemplate(string value, WorkflowExpressionParse parse, RunScope scope, bool typedWhole)
    {
        var spans = WorkflowExpressions.HoleSpans(value);
        // The spans and the parsed expressions are paired by index, so a count mismatch would put
        // values in the wrong holes.
        if (spans.Length != parse.Expressions.Length)
            return RunRender.Invalid("This template's holes could not be matched to its expressions.");

        if (spans.IsEmpty)
            return RunRender.Of(RunValue.Of(value));

        // Only a single hole qualifies; "{{a}}{{b}}" is interpolated to text even though it spans
        // the whole scalar.
        if (typedWhole && spans.Length == 1 && IsWhole(value, spans[0]))
            return RunRender.Of(RunExpressionEvaluator.Evaluate(parse.Expressions[0], scope));

        var builder = new StringBuilder(value.Length);
        var cursor = 0;
        for (var i = 0; i < spans.Length; i++)
        {
            // Text between holes is copied as written; cursor is always at the end of the previous
            // hole.
            builder.Append(value, cursor, spans[i].Offset - cursor);
            builder.Append(TextOf(RunExpressionEvaluator.Evaluate(parse.Expressions[i], scope)));
            cursor = spans[i].End;
        }
        // The tail after the last hole is copied, so "x{{a}}y" with a = 1 gives "x1y".
        builder.Append(value, cursor, value.Length - cursor);

        return RunRender.Of(RunValue.Of(builder.ToString()));
    }

    private static bool IsWhole(string value, WorkflowValueSpan hole)
    {
        // Blanks on either side of the hole are ignored, so " {{a}} " still counts as whole; any
        // other character makes it text.
        for (var i = 0; i < hole.Offset; i++)
            if (!WorkflowExpressionLexer.IsBlank(value[i])) return false;
        for (var i = hole.End; i < value.Length; i++)
            if (!WorkflowExpressionLexer.IsBlank(value[i])) return false;
        return true;
    }
}

using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Evaluates a parsed expression against a run scope.</summary>
public static class RunExpressionEvaluator
{
    /// <summary>Evaluates an expression to a value.</summary>
    /// <param name="expression">The parsed expression.</param>
    /// <param name="scope">The evaluation scope.</param>
    /// <returns>The resulting value.</returns>
    public static RunValue Evaluate(WorkflowExpression expression, RunScope scope)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(scope);

        return expression switch
        {
            WorkflowLiteralExpression literal => Literal(literal.Kind, literal.Value),
            WorkflowReferenceExpression reference => Reference(reference, scope),
            WorkflowListExpression list => RunValue.List(list.Items.Select(i => Evaluate(i, scope))),
            WorkflowNotExpression not => RunValue.Of(!IsTruthy(Evaluate(not.Operand, scope))),
            WorkflowBinaryExpression binary => Binary(binary, scope),
            _ => RunValue.Null
        };
    }

    /// <summary>Determines whether a value counts as true.</summary>
    /// <remarks>Null, false, zero, an empty string, an empty list, and an empty map are false; everything else is true.</remarks>
    /// <param name="value">The value.</param>
    /// <returns>True if truthy.</returns>
    public static bool IsTruthy(RunValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return value switch
        {
            RunNull => false,
            RunBool boolean => boolean.Value,
            RunNumber number => number.Value != 0d,
            RunText text => text.Value.Length > 0,
            RunList list => !list.Items.IsEmpty,
            RunMap map => map.Entries.Count > 0,
            _ => false
        };
    }

    /// <summary>Compares two values.</summary>
    /// <remarks>Numbers compare numerically; lists compare element by element and require the same length; maps compare entry by entry and require the same keys.</remarks>
    /// <param name="left">The first value.</param>
    /// <param name="right">The second value.</param>
    /// <returns>True if equal.</returns>
    public static bool AreEqual(RunValue left, RunValue right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // A number on either side lets numeric text match it, so 5 equals "5.0"; two texts never
        // take this path and compare as text, so "5" and "5.0" differ.
        if ((left is RunNumber || right is RunNumber) && TryNumber(left, out var leftNumber) && TryNumber(right, out var rightNumber))
        {
            return leftNumber == rightNumber;
        }

        if (left is RunList leftList && right is RunList rightList)
        {
            if (leftList.Items.Length != rightList.Items.Length)
            {
                return false;
            }
            for (var index = 0; index < leftList.Items.Length; index++)
            {
                if (!AreEqual(leftList.Items[index], rightList.Items[index]))
                {
                    return false;
                }
            }
            return true;
        }

        if (left is RunMap leftMap && right is RunMap rightMap)
        {
            if (leftMap.Entries.Count != rightMap.Entries.Count)
            {
                return false;
            }
            // Equal counts plus every left key found on the right mean the key sets match.
            foreach (var (key, value) in leftMap.Entries)
            {
                if (!rightMap.Entries.TryGetValue(key, out var other) || !AreEqual(value, other))
                {
                    return false;
                }
            }
            return true;
        }

        // Values not handled above fall back to the type's own Equals.
        return left.Equals(right);
    }

    /// <summary>Orders two values.</summary>
    /// <remarks>Numbers order numerically; text orders ordinally. Two values that cannot be ordered return null.</remarks>
    /// <param name="left">The first value.</param>
    /// <param name="right">The second value.</param>
    /// <returns>Negative, zero, or positive; or null when the values cannot be ordered.</returns>
    public static int? Order(RunValue left, RunValue right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Numeric text orders numerically even against other text, so "10" is greater than "9"
        // here, while "10a" against "9" falls to ordinal text order and is less.
        if (TryNumber(left, out var l) && TryNumber(right, out var r))
        {
            return l.CompareTo(r);
        }
        // Mixed text and number order by their rendered text once one side is not numeric; lists,
        // maps, booleans and null yield null, which makes every ordering operator false.
        if ((left is RunText or RunNumber) && (right is RunText or RunNumber))
        {
            return string.CompareOrdinal(RunTemplateRenderer.TextOf(left), RunTemplateRenderer.TextOf(right));
        }
        return null;
    }

    /// <summary>Determines whether a container holds an item.</summary>
    /// <remarks>A list checks membership; text checks a substring; a map checks a key.</remarks>
    /// <param name="container">The container.</param>
    /// <param name="item">The item to find.</param>
    /// <returns>True if the container holds the item.</returns>
    public static bool Contains(RunValue container, RunValue item)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(item);

        return container switch
        {
            RunList list => list.Items.Any(i => AreEqual(i, item)),
            RunText text => item is RunText or RunNumber or RunBool
                && text.Value.Contains(RunTemplateRenderer.TextOf(item), StringComparison.Ordinal),
            RunMap map => item is RunText or RunNumber
                && map.Entries.ContainsKey(RunTemplateRenderer.TextOf(item)),
            _ => false
        };
    }

    /// <summary>Reads a number from a value, accepting numeric text of at most 64 characters.</summary>
    /// <param name="value">The value.</param>
    /// <param name="number">The number, or zero.</param>
    /// <returns>True for a numeric value or a numeric string.</returns>
    internal static bool TryNumber(RunValue value, out double number)
    {
        switch (value)
        {
            case RunNumber exact:
                number = exact.Value;
                return true;
            // The 64-character cap keeps long strings out of the parser; infinity, NaN and
            // overflow to infinity are refused, so only finite numbers come back.
            case RunText { Value.Length: > 0 and <= 64 } text
                when double.TryParse(text.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed):
                number = parsed;
                return true;
        }
        number = 0;
        return false;
    }

    /// <summary>Evaluates a literal to a run value.</summary>
    /// <param name="kind">The literal kind.</param>
    /// <param name="value">The literal value.</param>
    /// <returns>The run value.</returns>
    private static RunValue Literal(WorkflowLiteralKind kind, string value) => kind switch
    {
        WorkflowLiteralKind.String => RunValue.Of(value),
        WorkflowLiteralKind.Boolean => RunValue.Of(string.Equals(value, "true", StringComparison.Ordinal)),
        WorkflowLiteralKind.Null => RunValue.Null,
        WorkflowLiteralKind.Number => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? RunValue.Of(number) : RunValue.Of(value),
        _ => RunValue.Null
    };

    /// <summary>Evaluates a dotted reference with step and index projections.</summary>
    /// <param name="reference">The reference.</param>
    /// <param name="scope">The scope.</param>
    /// <returns>The referenced value, or null when any step is missing.</returns>
    private static RunValue Reference(WorkflowReferenceExpression reference, RunScope scope)
    {
        var value = reference.Root switch
        {
            WorkflowReferenceRoot.Trigger => scope.Trigger,
            WorkflowReferenceRoot.Nodes => reference.NodeId is not null
                ? scope.Node(reference.NodeId) ?? RunValue.Null : RunValue.Null,
            WorkflowReferenceRoot.Run => scope.Run,
            WorkflowReferenceRoot.Vars => scope.Vars,
            WorkflowReferenceRoot.Target => scope.Target,
            WorkflowReferenceRoot.Event => scope.Event,
            _ => RunValue.Null
        };

        foreach (var segment in reference.Segments)
        {
            // A missing step short-circuits to null instead of indexing into null, so "a.b.c" with
            // no "b" gives null rather than failing.
            if (value.IsNull)
            {
                return RunValue.Null;
            }
            value = segment.Member is not null
                ? value[segment.Member]
                : segment.Index is not null ? Index(value, Evaluate(segment.Index, scope)) : RunValue.Null;
        }
        return value;
    }

    /// <summary>Indexes a list by a non-negative integer, or a map by a key.</summary>
    /// <param name="value">The container.</param>
    /// <param name="index">The index.</param>
    /// <returns>The item, or null when the index is absent.</returns>
    private static RunValue Index(RunValue value, RunValue index) => value switch
    {
        RunList list => TryInteger(index, out var position) && position >= 0 && position <= int.MaxValue
            ? list[(int)position] : RunValue.Null,
        RunMap map => index is RunText or RunNumber or RunBool
            ? map[RunTemplateRenderer.TextOf(index)] : RunValue.Null,
        _ => RunValue.Null
    };

    /// <summary>Reads an integer from a value, accepting numeric text.</summary>
    /// <param name="value">The value.</param>
    /// <param name="integer">The integer, or zero.</param>
    /// <returns>True when one was read.</returns>
    private static bool TryInteger(RunValue value, out long integer)
    {
        integer = 0;
        switch (value)
        {
            // Only a number with an exact integer value is taken; 2.5 fails and yields no index.
            case RunNumber { } number when number.AsInteger() is { } exact:
                integer = exact;
                return true;
            case RunText { } text:
                return long.TryParse(text.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer);
        }
        return false;
    }

    /// <summary>Evaluates a binary operation.</summary>
    /// <param name="binary">The operation.</param>
    /// <param name="scope">The scope.</param>
    /// <returns>The result.</returns>
    private static RunValue Binary(WorkflowBinaryExpression binary, RunScope scope)
    {
        switch (binary.Operator)
        {
            // Coalesce, Or and And return before both sides are evaluated, so the right operand is
            // evaluated only when the left one does not settle the result.
            case WorkflowBinaryOperator.Coalesce:
            {
                var first = Evaluate(binary.Left, scope);
                return first.IsNull ? Evaluate(binary.Right, scope) : first;
            }
            case WorkflowBinaryOperator.Or:
                return RunValue.Of(IsTruthy(Evaluate(binary.Left, scope))
                    || IsTruthy(Evaluate(binary.Right, scope)));
            case WorkflowBinaryOperator.And:
                return RunValue.Of(IsTruthy(Evaluate(binary.Left, scope))
                    && IsTruthy(Evaluate(binary.Right, scope)));
        }

        var left = Evaluate(binary.Left, scope);
        var right = Evaluate(binary.Right, scope);
        var result = binary.Operator switch
        {
            WorkflowBinaryOperator.Equal => AreEqual(left, right),
            WorkflowBinaryOperator.NotEqual => !AreEqual(left, right),
            WorkflowBinaryOperator.Less => Order(left, right) is < 0,
            WorkflowBinaryOperator.LessOrEqual => Order(left, right) is <= 0,
            WorkflowBinaryOperator.Greater => Order(left, right) is > 0,
            WorkflowBinaryOperator.GreaterOrEqual => Order(left, right) is >= 0,
            WorkflowBinaryOperator.Contains => Contains(left, right),
            WorkflowBinaryOperator.In => right is RunList list && list.Items.Any(i => AreEqual(i, left)),
            _ => false
        };
        return RunValue.Of(result);
    }
}

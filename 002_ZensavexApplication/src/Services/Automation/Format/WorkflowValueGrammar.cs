using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Builds the schema's vocabulary out of the shared value grammar (docs §11):
/// what an <c>id</c>, a duration, and a <c>type</c> string may spell, and what a plain scalar is
/// by what it is rather than how it is quoted. Every rule the summary, the field assembly, and
/// validation must agree on lives here, so no caller re-derives it from the spelled rule.
/// Purely lexical; nothing here consults the file.
/// </summary>
public static partial class WorkflowValueGrammar
{
    // The pattern bodies are named because each one alone states a word in the vocabulary. The
    // text constants anchor them with ^…$; the compiled patterns anchor them with \z, so a
    // trailing line break never matches.
    private const string IdPatternBody = "[A-Za-z][A-Za-z0-9_]{0,31}";
    /// <summary>
    /// A count of zero passes the pattern, so "0s" is a duration; the pattern alone does not
    /// require the integer to be positive.
    /// </summary>
    private const string DurationPatternBody = "(?:[0-9]+(?:s|m|h|d)|never)";

    /// <summary>
    /// Each enum literal must be non-empty and may neither start nor end with whitespace, nor
    /// contain a bar or parenthesis: "enum(a|b c)" matches, "enum( a)" and "enum(a||b)" do not. The
    /// list suffix wraps the whole type, as in "enum(x|y)[]".
    /// </summary>
    private const string TypePatternBody =
        @"(?:string|markdown|number|boolean|file|object|enum\((?:[^|()\s](?:[^|()]*[^|()\s])?)(?:\|[^|()\s](?:[^|()]*[^|()\s])?)*\))(?:\[\])?";

    /// <summary>
    /// These text forms end in $, which also matches before a final line break; they differ from
    /// the compiled patterns below, which use \z.
    /// </summary>
    internal const string IdPatternText = $"^{IdPatternBody}$";
    internal const string DurationPatternText = $"^{DurationPatternBody}$";
    internal const string TypePatternText = $"^{TypePatternBody}$";

    /// <summary>
    /// The words a workflow reads as something other than text, so an id or a field name may not
    /// spell one: a bare <c>no</c> decodes as false, so a field named that way could never be
    /// written back unquoted and would say something else once read (docs §11.1).
    /// </summary>
    public static IReadOnlySet<string> ReservedIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "true", "false", "null",
        "yes", "no", "on", "off", "y", "n",
        "and", "or", "not", "in", "contains",
        "ask", "fail",
    };

    /// <summary>The types a field may name before the user adds their own.</summary>
    public static ImmutableArray<string> BaseTypes { get; } = ImmutableArray.Create(
        "string", "markdown", "number", "boolean", "file", "object");

    /// <summary>Whether <paramref name="id"/> has the shape of an id (docs §11.1).</summary>
    public static bool IsIdShaped(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return IdPattern().IsMatch(id);
    }

    /// <summary>Whether <paramref name="id"/> is a spelling rather than a reserved word.</summary>
    public static bool IsReservedId(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return ReservedIds.Contains(id);
    }

    /// <summary>Whether <paramref name="id"/> is well-formed and free: shape and reservation together.</summary>
    public static bool IsValidId(string id) => IsIdShaped(id) && !IsReservedId(id);

    /// <summary>
    /// Whether <paramref name="value"/> is a duration: a positive integer and a unit (<c>s</c>,
    /// <c>m</c>, <c>h</c>, <c>d</c>), or the distinguished value <c>never</c>.
    /// </summary>
    public static bool IsDuration(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return DurationPattern().IsMatch(value);
    }

    /// <summary>
    /// Whether <paramref name="value"/> is a type: a base word with an optional list wrapper;
    /// <c>enum(…)</c> carries its literals between the parentheses. A reference to a declared
    /// type is the caller's question.
    /// </summary>
    public static bool IsTypeString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return TypePattern().IsMatch(value);
    }

    /// <summary>
    /// Splits a file's field name into the name itself and whether it is optional (docs §12.2).
    /// </summary>
    public static (string Name, bool Optional) SplitFieldName(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Only one trailing question mark is removed: "name??" yields "name?" as optional, and "?"
        // alone yields an empty name.
        return key.EndsWith('?') ? (key[..^1], Optional: true) : (key, Optional: false);
    }

    /// <summary>
    /// Reads <paramref name="value"/> as an integer, for an <c>order:</c> or a max/min
    /// (docs §9). False when it is not one; a decimal is not.
    /// </summary>
    public static bool TryParseInteger(string value, out int result)
    {
        ArgumentNullException.ThrowIfNull(value);
        result = 0;
        // The pattern check comes first because int.TryParse would otherwise accept a leading plus
        // sign. A digit string beyond the int range, such as "3000000000", still fails in TryParse
        // and leaves result at zero.
        return IntegerPattern().IsMatch(value)
            && int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// What <paramref name="scalar"/> is by its shape: <c>true</c>, <c>false</c> or <c>null</c>,
    /// or a number the YAML 1.2 core schema spells; everything else — including a spelling it does
    /// not grant, such as <c>.5</c>, <c>Null</c>, or an <c>inf</c> — is text (docs §11.2). A
    /// scalar that is not plain, or that originated as a string, is always text.
    /// </summary>
    public static WorkflowLiteralKind ClassifyLiteral(YamlScalar scalar)
    {
        ArgumentNullException.ThrowIfNull(scalar);
        if (!scalar.IsPlain || scalar.Origin == YamlScalarOrigin.String)
        {
            return WorkflowLiteralKind.String;
        }

        // Only these exact lower-case spellings count; "True" or "NULL" fall through and are read
        // as text.
        switch (scalar.Value)
        {
            case "true":
            case "false":
                return WorkflowLiteralKind.Boolean;
            case "null":
                return WorkflowLiteralKind.Null;
        }

        return NumberPattern().IsMatch(scalar.Value) ? WorkflowLiteralKind.Number : WorkflowLiteralKind.String;
    }

    [GeneratedRegex($"^{IdPatternBody}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    [GeneratedRegex($"^{DurationPatternBody}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex DurationPattern();

    [GeneratedRegex($"^{TypePatternBody}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TypePattern();

    [GeneratedRegex("^-?[0-9]+\\z", RegexOptions.CultureInvariant)]
    private static partial Regex IntegerPattern();

    /// <summary>
    /// No leading zeros and no bare fraction: "0.5" and "-1e3" are numbers, while "01", ".5" and
    /// "5." are text.
    /// </summary>
    [GeneratedRegex(@"^-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][-+]?[0-9]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();
}

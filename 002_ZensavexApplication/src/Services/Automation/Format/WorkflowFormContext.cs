namespace Zensavex.Application.Services.Automation.Format;

using Zensavex.Application.Dto.Automation;

/// <summary>The context a form's conditional suppliers read through.</summary>
/// <param name="Node">The node whose form is shown.</param>
/// <param name="Mode">
/// The active mode's verb, or null for a kind with no mode axis.
/// </param>
internal sealed record WorkflowFormContext(
    WorkflowNode Node,
    string? Mode)
{
    /// <summary>The scalar text at a dotted mapping path; null when absent or unset.</summary>
    public string? Text(string dotted)
    {
        var current = (YamlNode)Node.Mapping;

        foreach (var segment in dotted.Split('.'))
        {
            // A segment that meets a non-mapping turns current null and stays null, so "a.b" on a
            // scalar "a" yields null, not an exception.
            current = (current as YamlMapping)?.Get(segment);
        }

        // A present scalar that is marked absent reads as null, the same as a missing key.
        return current is YamlScalar scalar && !scalar.IsAbsent
            ? scalar.Value
            : null;
    }

    /// <summary>True when the key's value is a YAML sequence — the shorthand list test.</summary>
    public bool IsList(string key)
    {
        return Node.Get(key) is YamlSequence;
    }

    /// <summary>True when the active mode is among the given verbs (always true off-mode).</summary>
    public bool InMode(params string[] modes)
    {
        // Verbs compare ordinally, so case must match exactly.
        return Mode is null || modes.Contains(Mode, StringComparer.Ordinal);
    }

    /// <summary>
    /// True when the key's value is absent, one of the given values, or not part of the
    /// vocabulary.
    /// </summary>
    /// <param name="key">The mapping key.</param>
    /// <param name="vocabulary">The vocabulary's <c>.Values</c> banks.</param>
    /// <param name="values">The Ui-named values the branch keys on.</param>
    public bool Either(string key, IEnumerable<string> vocabulary, params string[] values)
    {
        var text = Text(key);
        // Unset counts as matching, and so does text outside the vocabulary, so a hand-typed value
        // keeps every branch shown; for example "slow" with values ["fast"] and vocabulary
        // ["fast","safe"] returns true.
        return text is null || values.Contains(text, StringComparer.Ordinal) || !vocabulary.Contains(text, StringComparer.Ordinal);
    }
}

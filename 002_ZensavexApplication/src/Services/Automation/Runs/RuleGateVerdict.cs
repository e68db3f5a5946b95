using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The outcome of checking one connection write against a project's confirmed rules.</summary>
/// <remarks>
/// A value type rather than exceptions: when a project's rules do not permit a write yet, the
/// caller gets a question to put to the user instead of an error.
/// </remarks>
public abstract record RuleGateVerdict
{
    /// <summary>
    /// The private constructor means only the nested Allowed and Ask records can derive, so a
    /// verdict is always one of those two and a switch over them is complete.
    /// </summary>
    private RuleGateVerdict() { }

    /// <summary>The rules already permit it — nothing is asked, nothing is recorded.</summary>
    public sealed record Allowed : RuleGateVerdict
    {
        /// <summary>The shared instance.</summary>
        public static Allowed Instance { get; } = new();
    }

    /// <summary>
    /// A question is put instead. <paramref name="Text"/> is the question for
    /// <paramref name="Project"/>. <paramref name="Proposed"/> is the rules with the write's kind
    /// allowed and <paramref name="Changes"/> what that changes against the confirmed body.
    /// </summary>
    public sealed record Ask(
        string Text,
        string Project,
        ProjectRules Proposed,
        System.Collections.Immutable.ImmutableArray<RuleChange> Changes) : RuleGateVerdict;
}

namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Dto.Automation;

/// <summary>
/// Fail the step before any behaviour runs because this binary cannot run it: the record names a
/// type we do not know, or names one we know but whose behaviour is not implemented in this
/// version. The failure is recorded as a node step that says which node this binary could not run.
/// </summary>
internal sealed class UnsupportedNodeHandler : IRunNodeHandler
{
    /// <summary>
    /// Stateless, so one shared instance serves every unsupported node.
    /// </summary>
    public static UnsupportedNodeHandler Instance { get; } = new();

    /// <summary>
    /// Unknown types quote the stored type name, since no spec exists to name them; known but
    /// unimplemented types use the spec's name. Not retryable because the same binary would fail
    /// again.
    /// </summary>
    public NodeOutcome Enter(RunStepContext context, NodeVisit visit) =>
        new NodeOutcome.Fail(
            "node.unsupported",
            visit.Node.Type == WorkflowNodeType.Unknown
                ? $"“{visit.Node.TypeName ?? "(no type)"}” is not a node type this version of Zensavex knows."
                : $"Running a {visit.Node.Spec.TypeName} node is not supported by this version of Zensavex.",
            Retryable: false);
}

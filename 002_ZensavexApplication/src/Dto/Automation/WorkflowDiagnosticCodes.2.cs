/*
 * String codes for workflow diagnostics, each a kebab-case name under the "workflow." prefix. As
 * const fields, their values are copied into every compiled caller. A changed value therefore
 * reaches other assemblies only once they are rebuilt, and any code that compares or stores these
 * strings sees the new text. Codes are plain strings rather than an enum, so adding one needs only
 * a new constant. Nothing here checks that two constants keep different values; a duplicate would
 * make two diagnostics indistinguishable.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation;

public static class WorkflowDiagnosticCodes
{
    public const string SchemaVersion = "workflow.schema-version";

    public const string Structure = "workflow.structure";

    public const string MissingNodes = "workflow.missing-nodes";

    public const string FieldShape = "workflow.field-shape";
    public const string FieldValue = "workflow.field-value";
    public const string UnknownValue = "workflow.unknown-value";
    public const string UnknownKey = "workflow.unknown-key";
    public const string UnknownType = "workflow.unknown-type";
    public const string BadId = "workflow.bad-id";
    public const string DuplicateId = "workflow.duplicate-id";
    public const string BadTarget = "workflow.bad-target";
    public const string ExitNotApplicable = "workflow.exit-not-applicable";
    public const string LayoutValue = "workflow.layout-value";
    public const string CommentInText = "workflow.comment-in-text";
    public const string TriggerUnset = "workflow.trigger-unset";
    public const string AgentNoRepository = "workflow.agent-no-repository";
    public const string NoIncoming = "workflow.no-incoming";
    public const string NoOutgoing = "workflow.no-outgoing";
    public const string UnknownTarget = "workflow.unknown-target";
    public const string UnknownNode = "workflow.unknown-node";
    public const string LayoutUnknownNode = "workflow.layout-unknown-node";
    /// <summary>
    /// The loop codes follow: cycle and back-link pairing, loop membership and loop limits.
    /// </summary>
    public const string CycleWithoutBack = "workflow.cycle-without-back";
    public const string BackWithoutCycle = "workflow.back-without-cycle";
    public const string UnboundedBack = "workflow.unbounded-back";
    public const string NodeInTwoLoops = "workflow.node-in-two-loops";
    public const string LoopNoBack = "workflow.loop-no-back";
    public const string LoopMembers = "workflow.loop-members";
    public const string LoopNoLimit = "workflow.loop-no-limit";
    public const string ExclusiveKeys = "workflow.exclusive-keys";
    public const string DuplicateBranch = "workflow.duplicate-branch";
    public const string EmptyCase = "workflow.empty-case";
    public const string RouteBy = "workflow.route-by";
    public const string ContinueWithoutDefault = "workflow.continue-without-default";
    public const string ExpressionSyntax = "workflow.expression-syntax";
    public const string DynamicScalar = "workflow.dynamic-scalar";
    public const string UnknownReference = "workflow.unknown-reference";
}

/*
 * Holds string codes that tag workflow validation findings, paired elsewhere with a
 * WorkflowDiagnosticSeverity. Every value is "workflow." followed by a lowercase, hyphenated tail,
 * so consumers can match on the prefix or on the full code. The constants cover these areas in
 * order: schema and structure, field shape and values, ids and targets, graph connectivity, loops,
 * branching, expressions, and webhook rules.
 */
namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Stable codes for workflow validation findings.
/// </summary>
public static class WorkflowDiagnosticCodes
{
    /// <summary>
    /// These are const, so their values are compiled into every calling assembly. Changing a string
    /// changes what already-built consumers match against only after they are rebuilt.
    /// </summary>
    public const string SchemaVersion = "workflow.schema-version";

    public const string Structure = "workflow.structure";

    public const string MissingNodes = "workflow.missing-nodes";

    public const string FieldShape = "workflow.field-shape";

    public const string FieldValue = "workflow.field-value";

    public const string UnknownValue = "workflow.unknown-value";

    public const string UnknownKey = "workflow.unknown-key";

    public const string UnknownType = "workflow.unknown-type";

    /// <summary>
    /// BadId and DuplicateId are separate codes, so a malformed id and a repeated id can be told
    /// apart.
    /// </summary>
    public const string BadId = "workflow.bad-id";

    public const string DuplicateId = "workflow.duplicate-id";

    public const string BadTarget = "workflow.bad-target";

    public const string ExitNotApplicable = "workflow.exit-not-applicable";

    public const string LayoutValue = "workflow.layout-value";

    public const string CommentInText = "workflow.comment-in-text";

    public const string TriggerUnset = "workflow.trigger-unset";

    public const string AgentNoRepository = "workflow.agent-no-repository";

    /// <summary>
    /// NoIncoming and NoOutgoing give each direction of a missing connection its own code.
    /// </summary>
    public const string NoIncoming = "workflow.no-incoming";

    public const string NoOutgoing = "workflow.no-outgoing";

    public const string UnknownTarget = "workflow.unknown-target";

    public const string UnknownNode = "workflow.unknown-node";

    public const string LayoutUnknownNode = "workflow.layout-unknown-node";

    /// <summary>
    /// The loop-related codes run from here through LoopNoLimit.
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

    /// <summary>
    /// ExpressionSyntax, DynamicScalar and UnknownReference cover placeholder text. DynamicScalar
    /// shares its name with the WorkflowTextKind member.
    /// </summary>
    public const string ExpressionSyntax = "workflow.expression-syntax";

    public const string DynamicScalar = "workflow.dynamic-scalar";

    public const string UnknownReference = "workflow.unknown-reference";

    /// <summary>
    /// The webhook codes from here to the end share a "workflow.webhook-" subgroup, except
    /// ReplyNotWebhook.
    /// </summary>
    public const string WebhookSchemaVersion = "workflow.webhook-schema-version";

    public const string WebhookNotLiteral = "workflow.webhook-not-literal";

    public const string WebhookLocalAction = "workflow.webhook-local-action";

    public const string WebhookReply = "workflow.webhook-reply";

    public const string ReplyNotWebhook = "workflow.reply-not-webhook";

    public const string WebhookOtherTrigger = "workflow.webhook-other-trigger";

    public const string WebhookEventSpelling = "workflow.webhook-event-spelling";

    /// <summary>
    /// Each code needs a distinct string, because two constants with the same value could not be
    /// told apart by a consumer.
    /// </summary>
    public const string WebhookReadOnlyShell = "workflow.webhook-readonly-shell";
}

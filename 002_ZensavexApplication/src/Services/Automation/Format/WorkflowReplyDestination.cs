namespace Zensavex.Application.Services.Automation.Format;

/// <summary>One reply destination of a webhook trigger: where replies may go and over which network.</summary>
/// <param name="Origin">The https origin.</param>
/// <param name="PathPrefix">The absolute path prefix under the origin.</param>
/// <param name="Network"><see cref="WorkflowReplyRules.Public"/> or <see cref="WorkflowReplyRules.Private"/>.</param>
public sealed record WorkflowReplyDestination(string Origin, string PathPrefix, string Network);

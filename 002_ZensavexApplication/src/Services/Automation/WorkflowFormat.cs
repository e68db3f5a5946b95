using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>File-format constants surfaced for documentation and the visual editor's help popovers.</summary>
public static class WorkflowFormat
{
    /// <summary>Topology schema version.</summary>
    public const int SchemaVersion = 2;

    /// <summary>The schema version a workflow without a webhook trigger carries.</summary>
    public const int BaseSchemaVersion = 1;

    /// <summary>The first workflow schema version that may declare the webhook receiver.</summary>
    public const int WebhookSchemaVersion = 2;

    /// <summary>The Zensavex-owned event identifier used by the optional webhook trigger.</summary>
    public const string WebhookEvent = "zensavex.webhook";

    /// <summary>The literal worktree value that selects a throwaway scratch directory.</summary>
    public const string ScratchWorktree = "scratch";

    /// <summary>The permission rule that lets an <c>agent</c> step invoke <c>zensavex run</c>.</summary>
    public const string RunVerbsRule = "Bash(zensavex run:*)";

    /// <summary>Workflow file suffix.</summary>
    public const string FileSuffix = ".workflow.yaml";

    /// <summary>The file name under the project's hidden schema directory.</summary>
    public const string SchemaFileName = "workflow-1.schema.json";

    /// <summary>Monotonic revision of the authored IDE schema.</summary>
    public const int SchemaRevision = 4;

    /// <summary>The command body that follows the YAML language-server selector. The selector is
    /// project-relative rather than an absolute path, so the document stays portable across machines.</summary>
    public const string ModelineComment = $" yaml-language-server: $schema=./.schema/{SchemaFileName}";

    /// <summary>The complete schema-association comment written as the workflow's first line.</summary>
    public const string ModelineLine = $"#{ModelineComment}";

    /// <summary>Whether a trigger event is Zensavex's local webhook identifier, ignoring surrounding spaces
    /// and letter case.</summary>
    public static bool IsWebhookEvent(string eventId) =>
        eventId is not null && string.Equals(eventId.Trim(), WebhookEvent, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a lifecycle event is exactly Zensavex's local webhook identifier. A trimmed or
    /// differently cased name does not match.</summary>
    public static bool IsExactWebhookEvent(string eventId) =>
        string.Equals(eventId, WebhookEvent, StringComparison.Ordinal);

    // A scratch agent is read-only and reuses nothing: every one of these names something it does not have.
    internal static string? ScratchTargetProblem(WorkflowNode node)
    {
        // Non-agent steps and agents without a scratch worktree have nothing to check here, so
        // null means no problem.
        if (node.Type != WorkflowNodeType.Agent || node.GetText("worktree")?.Trim() != ScratchWorktree)
        {
            return null;
        }
        // The first check matched after trimming, so this one rejects a padded value such as "
        // scratch " with a precise message instead of silently treating it as a normal worktree.
        if (node.GetText("worktree") != ScratchWorktree)
        {
            return "Use the literal worktree value scratch for a scratch directory.";
        }
        var permissions = node.GetText("permissions");
        // A missing permissions value counts as read-only; any other value, or any repository,
        // branch or reuseSessionOf key even when empty, fails the whole check.
        return permissions is null or "readOnly"
            && node.Get("repository") is null
            && node.Get("branch") is null
            && node.Get("reuseSessionOf") is null
                ? null
                : "A scratch agent uses readOnly permissions and starts without a repository, branch or reused session.";
    }

    /// <summary>Whether a rule grants the <c>Bash</c> tool, bare or narrowed, in any form other than
    /// <see cref="RunVerbsRule"/>.</summary>
    public static bool IsShellRule(string rule)
    {
        // A blank or null rule grants nothing, so it is never a shell rule.
        if (string.IsNullOrWhiteSpace(rule))
        {
            return false;
        }
        var trimmed = rule.Trim();
        var open = trimmed.IndexOf('(', StringComparison.Ordinal);
        // Only the text before the first '(' is the tool name, so "Bash", "Bash(git:*)" and " Bash
        // (ls)" all count as the shell tool; "BashX" does not.
        var tool = (open < 0 ? trimmed : trimmed[..open]).Trim();
        // The run rule is exempt only as the exact trimmed text; "Bash(zensavex run: *)" or a
        // different case is still a shell rule.
        return string.Equals(tool, "Bash", StringComparison.Ordinal)
            && !string.Equals(trimmed, RunVerbsRule, StringComparison.Ordinal);
    }

    /// <summary>Whether a graph is an externally triggered webhook workflow.</summary>
    public static bool IsWebhookWorkflow(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // One webhook trigger anywhere is enough; matching is trim- and case-insensitive, so "
        // Zensavex.Webhook" also raises the required version to 2.
        return graph.Nodes.Any(node =>
            node.Type == WorkflowNodeType.Trigger && IsWebhookEvent(node.GetText("event")));
    }

    /// <summary>The exact schema version a persisted graph must carry: the webhook schema version for a
    /// webhook workflow, the base version otherwise.</summary>
    public static int RequiredSchemaVersion(WorkflowGraph graph) =>
        IsWebhookWorkflow(graph) ? WebhookSchemaVersion : BaseSchemaVersion;
}

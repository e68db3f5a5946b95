using Zensavex.Application.Services;

namespace Zensavex.App.Services.Mcp;

/// <summary>
/// Per-scope view of MCP approval state. Mirrors Claude Code's own scope set:
/// <see cref="EnableAll"/>/<see cref="Enabled"/>/<see cref="Disabled"/> match the
/// per-scope <c>enableAllProjectMcpServers</c> /
/// <c>enabledMcpjsonServers</c> / <c>disabledMcpjsonServers</c> fields.
/// <see cref="Disabled"/> in any scope wins over trust in any other scope.
/// </summary>
internal sealed record McpApprovalLayer(
    bool EnableAll,
    IReadOnlyCollection<string> Enabled,
    IReadOnlyCollection<string> Disabled)
{
    public static McpApprovalLayer None { get; } = new(false, Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// Implements Claude Code's MCP trust logic:
/// <list type="bullet">
/// <item>Disabled in any scope wins.</item>
/// <item>EnableAll in user OR managed trusts every project; in project/local
/// requires trust_dialog_accepted (tracked as null and returned as
/// <see cref="McpServerState.TrustDialogOutstanding"/> for callers to badge).</item>
/// <item>Per-name lists consult all four scopes; project/local still gated by
/// trust_dialog_accepted.</item>
/// </list>
/// </summary>
internal static class ClaudeMcpApprovalPolicy
{
    /// <param name="name">The MCP server's display name.</param>
    /// <param name="trusted">The project's `trust_dialog_accepted` tri-state.</param>
    /// <param name="user">Per-scope view of <c>~/.claude.json</c>.</param>
    /// <param name="project">Per-scope view of <c>&lt;project&gt;/.claude/settings.json</c>.</param>
    /// <param name="local">Per-scope view of <c>&lt;project&gt;/.claude/settings.local.json</c>.</param>
    /// <param name="managed">Per-scope view of the machine-managed policy file.</param>
    /// <param name="toggledOff">
    /// True when the server's <c>disabled</c> flag is set.
    /// </param>
    public static McpServerState Evaluate(
        string name,
        bool? trusted,
        McpApprovalLayer user,
        McpApprovalLayer project,
        McpApprovalLayer local,
        McpApprovalLayer managed,
        bool toggledOff)
    {
        var layers = new[] { user, project, local, managed };

        // Names are compared ordinally, so matching is case-sensitive; a disabled entry in any of
        // the four scopes ends the check before any approval is looked at.
        if (layers.Any(l => l.Disabled.Contains(name, StringComparer.Ordinal)))
            return McpServerState.DisabledInApproval;

        // User and managed scopes approve outright; project and local scopes approve
        // only once the trust dialog was accepted.
        var approved = Approves(user, name) || Approves(managed, name);
        var projectLayerEnables = Approves(project, name) || Approves(local, name);

        // Project and local scopes only count when user and managed have not already approved, so
        // an outright approval never waits on the trust dialog.
        if (!approved && projectLayerEnables)
        {
            // An unanswered trust dialog is reported as its own state rather than as a refusal, so
            // callers can prompt for it.
            if (trusted is null)
                return McpServerState.TrustDialogOutstanding;
            // A declined dialog (false) leaves the server awaiting approval even though a project
            // or local scope enables it.
            approved = trusted.Value;
        }

        if (!approved)
            return McpServerState.AwaitingApproval;

        // The server's own disabled flag is checked only once it is approved, so an unapproved
        // server reports its approval state and not ToggledOff.
        return toggledOff ? McpServerState.ToggledOff : McpServerState.Active;
    }

    /// <summary>
    /// EnableAll in a scope approves every name, whatever its Enabled list holds.
    /// </summary>
    internal static bool Approves(McpApprovalLayer l, string n) =>
        l.EnableAll || l.Enabled.Contains(n, StringComparer.Ordinal);
}

using Zensavex.Application.Services;

namespace Zensavex.App.Services.Mcp;

/// <summary>One settings layer's say on MCP servers.</summary>
internal sealed record McpApprovalLayer(bool EnableAll, IReadOnlyCollection<string> Enabled, IReadOnlyCollection<string> Disabled)
{
	/// <summary>
	/// A layer that says nothing: nothing enabled or disabled.
	/// </summary>
	public static McpApprovalLayer None { get; } = new(false, Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// Where one Claude MCP server stands. Pure — the layers are read by the provider
/// and arrive already resolved: a project or local name counts once its directory
/// has been trusted.
/// </summary>
internal static class ClaudeMcpApprovalPolicy
{
	public static McpServerState Evaluate(string name, bool? trusted,
		McpApprovalLayer user, McpApprovalLayer project, McpApprovalLayer local, McpApprovalLayer managed,
		bool toggledOff)
	{
		// A deny always wins, in every layer.
		if (new[] { user, project, local, managed }.Any(layer => layer.Disabled.Contains(name, StringComparer.Ordinal)))
			return McpServerState.Disabled;

		// User and managed approvals need no trust; the trust check is only made when they don't
		// approve.
		var approved = Approved(user, name) || Approved(managed, name);
		if (!approved && (Approved(project, name) || Approved(local, name)))
		{
			// A project or local approval counts only after trust is known: unknown gives
			// NeedsTrust, false leaves it Pending.
			if (trusted is null) return McpServerState.NeedsTrust;
			approved = trusted.Value;
		}
		if (!approved) return McpServerState.Pending;

		// The toggle only matters for an approved server; a disabled or pending one reports that
		// state instead.
		return toggledOff ? McpServerState.ProjectOff : McpServerState.Connected;
	}

	internal static bool Approved(McpApprovalLayer layer, string name)
	{
		return layer.EnableAll || layer.Enabled.Contains(name, StringComparer.Ordinal);
	}
}

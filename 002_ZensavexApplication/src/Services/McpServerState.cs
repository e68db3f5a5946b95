namespace Zensavex.Application.Services;

/// <summary>Whether the harness will start an MCP server entry.</summary>
public enum McpServerState
{
    Enabled,
    Pending,
    RequiresTrust,
    RequiresWorkspaceTrust,
    Denied,
    UserDisabled,
    Shadowed,
    ManagedOut,
    ManagedPolicyUnknown,
    UserOverridable,
    Unparsed,
    // The MCP reader's and Claude's approval rule's names for the same states the servers list words.
    Active = Enabled,
    Declared = Enabled,
    AwaitingApproval = Pending,
    TrustDialogOutstanding = RequiresTrust,
    Blocked = RequiresWorkspaceTrust,
    DisabledInApproval = Denied,
    Disabled = UserDisabled,
    ToggledOff = UserDisabled,
    Overridden = Shadowed
}

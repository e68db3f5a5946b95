namespace Zensavex.Application.Services;

/// <summary>Whether the harness will start an MCP server entry.</summary>
public enum McpServerState
{
    Active,
    Enabled,
    Declared,
    Pending,
    AwaitingApproval,
    TrustDialogOutstanding,
    RequiresTrust,
    RequiresWorkspaceTrust,
    Denied,
    Disabled,
    DisabledInApproval,
    ToggledOff,
    UserDisabled,
    Overridden,
    Shadowed,
    Blocked,
    ManagedOut,
    ManagedPolicyUnknown,
    UserOverridable,
    Unparsed
}

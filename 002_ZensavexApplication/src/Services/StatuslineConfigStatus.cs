namespace Zensavex.Application.Services;

/// <summary>State of the Claude Code statusline setting.</summary>
public enum StatuslineConfigStatus
{
    Missing,
    Enabled,
    OtherAgentOwns
}

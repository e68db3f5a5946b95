namespace Zensavex.Application.Dto;

/// <summary>
/// The category of Claude account an agent run gets.
/// </summary>
public enum ClaudeAuthKind
{
    /// <summary>Log in interactively as the signed-in account; nothing injected.</summary>
    CliLogin,
}

#nullable enable
namespace Zensavex.Application.Dto;

/// <summary>Projection of the Claude account resolved for a workspace.</summary>
/// <param name="ProfileName">The Claude profile name.</param>
/// <param name="AccountText">Human-readable account summary.</param>
/// <param name="IsDefaultProfile">Whether this is the machine's default Claude profile.</param>
/// <param name="ConfigDirectory">The Claude config directory for the profile.</param>
public sealed record WorkspaceClaudeAccount(
    string ProfileName,
    string AccountText,
    bool IsDefaultProfile,
    string ConfigDirectory,
    string? ChromeProfileDirectory = null);

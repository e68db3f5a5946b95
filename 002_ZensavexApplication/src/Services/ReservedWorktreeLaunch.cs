namespace Zensavex.Application.Services;

/// <summary>
/// Terminal launch settings preserved from the reserved input.
/// </summary>
public sealed record ReservedWorktreeLaunch(
    string BaseBranch,
    string HarnessKind,
    string? HarnessCommand,
    Guid? ClaudeProfileId);

namespace Zensavex.Application.Services.Onboarding;

/// <summary>The agent whose project history named a folder.</summary>
public enum ProjectHistoryKind
{
    ClaudeCode,
    Claude,
    Codex
}

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// One user prompt read from local developer history.
/// </summary>
public sealed record HistoryPrompt(
    string Source,
    string ProjectPath,
    string RepositoryUrl,
    string SessionId,
    DateTimeOffset At,
    string Text,
    int PasteCount,
    string? ClaudeConfigDirectory = null);

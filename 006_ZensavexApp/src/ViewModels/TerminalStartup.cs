/*
 * Describes how a terminal starts: its command, the prompt and optional launch settings.
 */
namespace Zensavex.App.ViewModels;

public readonly record struct TerminalStartup(
    string Command,
    string Prompt,
    string? ClaudeConfigDir = null,
    string? PromptLaunchId = null,
    string? ArgumentCommand = null,
    bool SubmitTypedPrompt = false);

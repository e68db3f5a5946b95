using System;
using Zensavex.App.Services;
using Zensavex.Domain.ValueObjects;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Captures the user's choices from the Create Workspace dialog. The caller
/// (TerminalTabsViewModel) decides what to do with them — typically derive a
/// shell wrapper for codex, prompt for a branch rename, write a temp instruction
/// file, and finally open the terminal tab.
/// </summary>
public sealed record CreateWorkspaceDialogResult(
    /// <summary>"Bash", "Cmd", "PowerShell", "Codex", "Claude", "OpenCode", or "Composer".</summary>
    string HarnessKind,
    /// <summary>Binary path typed by the user, or null if the harness is built-in.</summary>
    string? CustomCommand,
    /// <summary>The startup command (what runs in the terminal post-setup). Null when the harness kind is the answer (e.g. shell).</summary>
    string? StartupCommand,
    /// <summary>Generated instructions for AI harnesses. Null for shells.</summary>
    string? Prompt,
    /// <summary>Selected base branch ref, or null if unset.</summary>
    string? BaseBranch,
    /// <summary>Selected AI model for Codex/Claude. Empty when the provider default should be used.</summary>
    string Model = "",
    /// <summary>Selected reasoning effort for Codex. Empty when the CLI default should be used.</summary>
    string Effort = "",
    /// <summary>Selected permission/sandbox mode for Codex.</summary>
    string PermissionMode = "",
    /// <summary>When the Cloud popover picked a cloud task/session, the hand-off ref. Null when Cloud is Auto or the harness has no cloud affordance.</summary>
    CloudSessionRef? CloudSession = null,
    /// <summary>True when the user chose an autonomous cloud launch (Codex web-worker) rather than the local worktree launch. Always false for Claude.</summary>
    bool RunInCloud = false,
    /// <summary>For the Claude harness, the selected Claude account profile; null for any other harness or when unset.</summary>
    Guid? ClaudeProfileId = null,
    /// <summary>For the Claude harness, the chosen profile's config directory, passed as CLAUDE_CONFIG_DIR; null = ambient Max.</summary>
    string? ClaudeConfigDir = null,
    /// <summary>True when the base branch was changed from the chip's preselected value (resume relies on the new value rather than the remembered one). Defaults to false so confirms that skip the branch chip pop are unaffected.</summary>
    bool BaseBranchUpdated = false,
    /// <summary>Structured Codex launch inputs (codex set to a context only). The caller renders these into the startup command and builds the launch manifest; null for every other harness.</summary>
    CodexLaunchOptions? CodexLaunch = null,
    /// <summary>Structured OpenCode launch inputs (OpenCode set to a context only). The caller renders these into the startup command and builds the launch manifest; null for every other harness.</summary>
    OpenCodeLaunchOptions? OpenCodeLaunch = null,
    /// <summary>True when the user ticked the maximum-reasoning toggle at launch (Claude Code only). The caller stamps this on the persisted launch manifest so a terminal reload re-attaches with the matching launch instructions.</summary>
    bool Ultracode = false,
    /// <summary>Resume policy for the folder-session starter, when the dialog is presenting <see cref="CreateWorkspaceDialogViewModel"/>.<see cref="CreateWorkspaceDialogViewModel.IsFolderSession"/> — folder sessions have no worktree/branch to resume against and no base branch, so the caller never opens the resume confirmation; this carries the new-session/resume + account + prompt choices out for the FolderSessionService. Null for every other dialog kind.</summary>
    FolderSessionLaunchChoices? FolderSession = null);

/// <summary>
/// Exposes one selectable row in the chip menu. The accessible label keeps
/// screen-reader output deterministic by announcing the selected state.
/// </summary>
public sealed record ChipMenuRow(
    ChipAxis Axis,
    string Id,
    string Label,
    string Description,
    bool IsSelected,
    bool IsHeader = false,
    bool IsAction = false,
    AiOptionTone Tone = AiOptionTone.Neutral,
    bool IsAvailable = true,
    bool HasIcon = false,
    LucideIconKind Icon = LucideIconKind.Check)
{
    /// <summary>
    /// Headers are never enabled, even when IsAvailable is true, so a header row cannot be picked
    /// as an option. Action rows stay enabled unless they are marked unavailable.
    /// </summary>
    public bool IsEnabled => !IsHeader && IsAvailable;
    /// <summary>
    /// Only the Danger tone counts here. Every other AiOptionTone value, including the Neutral
    /// default, yields false.
    /// </summary>
    public bool IsDanger => Tone == AiOptionTone.Danger;
    /// <summary>
    /// The suffix is added only for selected rows, so a row with Label "Model A" is announced as
    /// "Model A, selected" or just "Model A". The text comes only from Label, so Description, Tone
    /// and Icon never change what a screen reader says. The word "selected" is fixed English and is
    /// not localized here. An empty Label yields just ", selected" for a selected row.
    /// </summary>
    public string AccessibleLabel => IsSelected ? $"{Label}, selected" : Label;
}

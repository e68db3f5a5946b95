/*
 * Positional records bundle the values a caller passes in and reads back for session deletion,
 * catalog confirmation and first-launch check prompts; each compares by value and has init-only
 * properties.
 */
using System.Collections.Generic;

namespace Zensavex.App.Services;

/// <summary>
/// FolderName is the only optional member and is null when omitted; the harness carries both a
/// geometry and a Lucide glyph kind.
/// </summary>
public record StandaloneSessionDeletePrompt(
    string DisplayName,
    string FolderPath,
    string HarnessName,
    Avalonia.Media.Geometry HarnessIcon,
    Lucide.Avalonia.LucideIconKind HarnessGlyph,
    bool AgentWorking,
    bool AgentWaiting,
    bool HasLiveTerminal,
    string? FolderName = null);

/// <summary>
/// Callers that omit the trailing members get a non-destructive prompt with no checkbox label, an
/// unchecked default and no footer note.
/// </summary>
public record CatalogConfirmPrompt(
    string WindowTitle,
    string Heading,
    string ConfirmLabel,
    string Identity,
    string Message,
    IReadOnlyList<Zensavex.App.ViewModels.ConfirmFact> Facts,
    string Command,
    bool Destructive = false,
    string? CheckboxLabel = null,
    bool CheckboxDefault = false,
    string? FooterNote = null);

/// <summary>The outcome of answering the catalog confirmation dialog.</summary>
public record CatalogConfirmChoice(bool Confirmed, bool Checked);

/// <summary>
/// NoProject is false unless a caller sets it.
/// </summary>
public record FirstLaunchCheckPrompt(
    string ProjectName,
    string Reason,
    bool NoProject = false);

public record FirstLaunchFailurePrompt(
    string ProjectName,
    string Reason);

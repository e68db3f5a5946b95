using System;
using Zensavex.App.Services;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>What the assistant says when it cannot be asked, and the ways out:
/// install, or start from a template instead.</summary>
public sealed class WorkflowSetupFailureViewModel
{
    /// <summary>
    /// The default of true suits the template flow; a trigger passes false so neither hint nor
    /// buttons mention templates.
    /// </summary>
    public WorkflowSetupFailureViewModel(SetupFailure failure, bool offersTemplates = true)
    {
        // Everything below reads failure, so a null is rejected before any property is set.
        ArgumentNullException.ThrowIfNull(failure);

        Kind = failure.Kind;
        // Stored as given rather than worked out from Kind, because only the caller knows whether
        // templates exist, as for a trigger.
        OffersTemplates = offersTemplates;
        (Title, Hint) = failure.Kind switch
        {
            // A trigger has no templates to fall back on, so the copy must not
            // promise them.
            SetupFailureKind.AssistantUnavailable => (
                "Claude Code or Codex isn't installed",
                offersTemplates
                    ? "The assistant asks your own Claude Code (or Codex). The templates work without it."
                    : "The assistant asks your own Claude Code (or Codex). Install one, then retry."),
            SetupFailureKind.NotSignedIn => (
                "Claude Code isn't signed in",
                "Run claude in a terminal and sign in, then retry."),
            SetupFailureKind.TimedOut => (
                "The model took too long",
                "Retry sends a shorter digest of your history."),
            SetupFailureKind.BadAnswer => (
                "The answer wasn't usable",
                "The model did not answer in the shape Zensavex asked for. Retry asks again."),
            SetupFailureKind.Cancelled => (
                "Zensavex was closed mid-answer",
                "Retry asks the model again from where the conversation was."),
            _ => (
                "The assistant couldn't answer",
                offersTemplates ? "Retry asks again, or start from a template." : "Retry asks again."),
        };
        // Message is kept whole; HasMessage decides later whether it is worth showing beside the
        // title.
        Message = failure.Message;
    }

    public SetupFailureKind Kind { get; }
    public string Title { get; }
    public string Message { get; }
    public string Hint { get; }

    /// <summary>False when the message is just the title said again.</summary>
    public bool HasMessage =>
        !string.IsNullOrWhiteSpace(Message) &&
        !string.Equals(Message.Trim().TrimEnd('.'), Title, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a missing assistant is cured by installing one; the other kinds already have it
    /// installed.
    /// </summary>
    public bool OffersInstall => Kind == SetupFailureKind.AssistantUnavailable;

    /// <summary>False for a trigger: those have no templates to fall back on.
    /// The description box underneath is the way out.</summary>
    public bool OffersTemplates { get; }

    /// <summary>Describing your own automation needs a working assistant, so the
    /// description box is only offered where install is not the answer instead.</summary>
    public bool OffersDescribe => OffersTemplates && !OffersInstall;

    /// <summary>
    /// Computed once for the type and always points at the Claude docs, even though the copy also
    /// names Codex.
    /// </summary>
    public static readonly string InstallUrl = AgentInstallHints.DocsUrlFor("claude");
}

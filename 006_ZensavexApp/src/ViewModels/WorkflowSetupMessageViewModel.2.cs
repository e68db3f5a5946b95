using System;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>One line of the setup chat. User lines are the person's own words and are never model output.</summary>
public sealed class WorkflowSetupMessageViewModel
{
    public WorkflowSetupMessageViewModel(SetupMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
        // Only assistant text passes through StripImages; other kinds keep an empty Markdown and
        // show Text as is.
        Markdown = message.Kind == SetupMessageKind.Assistant
            ? ViewModels.InboxPanelViewModel.StripImages(message.Text, failImages: false).Trim()
            : string.Empty;
    }

    public SetupMessage Message { get; }

    public string Id => Message.Id;

    public string Text => Message.Text;

    /// <summary>Assistant lines rendered as light markdown. Only assistant lines are.</summary>
    public string Markdown { get; }

    /// <summary>
    /// Null for other kinds, so each bubble binds to its own text and collapses otherwise.
    /// </summary>
    public string? UserText => IsUser ? Message.Text : null;

    public string? LocalText => IsLocal ? Message.Text : null;

    public bool IsUser => Message.Kind == SetupMessageKind.User;

    public bool IsAssistant => Message.Kind == SetupMessageKind.Assistant;

    public bool IsLocal => Message.Kind == SetupMessageKind.Local;
}

using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One row in the conversation: what was said and who said it.</summary>
public sealed partial class WorkflowSetupMessageViewModel : ObservableObject
{
    public WorkflowSetupMessageViewModel(SetupMessage message, bool showWho = true)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
        // Only replies go through image stripping; user, local and question rows leave Markdown
        // empty and show their own text properties.
        Markdown = IsReply
            ? InboxPanelViewModel.StripImages(message.Text, keepLocalFiles: false).Trim()
            : string.Empty;
        // A question row never names its speaker, whatever showWho says, because ShowWho also
        // requires an assistant message.
        ShowWho = IsAssistant && showWho;
    }

    public SetupMessage Message { get; }

    public string Id => Message.Id;

    public string Text => Message.Text;

    /// <summary>The agent's words through the shared safe Markdown pipeline.</summary>
    public string Markdown { get; }

    /// <summary>The words a human typed, for the plain right-aligned bubble. Null on other rows.</summary>
    public string? UserText => IsUser ? Message.Text : null;

    /// <summary>Something Zensavex itself did. Not words anyone typed or an agent chose to say.</summary>
    public string? LocalText => IsLocalLine ? Message.Text : null;

    /// <summary>The assistant's question, so the decision it forces stays visible.</summary>
    public string? AskedText => IsAsked ? Message.Text : null;

    public bool IsUser => Message.Kind == SetupMessageKind.User;

    public bool IsAssistant => Message.Kind == SetupMessageKind.Assistant;

    public bool IsLocal => Message.Kind == SetupMessageKind.Local;

    /// <summary>An agent's spoken reply, in the voice it was given in.</summary>
    public bool IsReply => IsAssistant && !Message.IsQuestion;

    /// <summary>An agent's question. The same voice, but the answer steers the build.</summary>
    public bool IsAsked => !IsUser && Message.IsQuestion;

    /// <summary>Something Zensavex itself did, not something an agent chose to say.</summary>
    public bool IsLocalLine => IsLocal && !Message.IsQuestion;

    /// <summary>Words an agent said, as a reply or as a question.</summary>
    public bool IsSpoken => IsAssistant || IsAsked;

    /// <summary>
    /// A reply names whoever it came from; a question never does. The question is the field's
    /// standing state, so it keeps its transcript as well as its pane.
    /// </summary>
    public bool ShowWho { get; }

    public string WhoName => SetupTexts.EngineName(Message.Engine);

    /// <summary>
    /// The engine behind the name, which is the identifier the theme brush is keyed on. An
    /// unrecorded engine lets a question created before sender recording read as Claude's, so its
    /// speaker still has a colour.
    /// </summary>
    public string WhoEngine => string.IsNullOrWhiteSpace(Message.Engine) ? "claude" : Message.Engine!;

    /// <summary>Derived from <see cref="WhoEngine"/> through the same table the draft card's pip uses.</summary>
    public string WhoBrushKey => WorkflowSetupAgents.BrushKeyFor(WhoEngine);

    /// <summary>
    /// The kinds are matched exactly and are case-sensitive; an unknown or null kind falls back to
    /// the Info icon.
    /// </summary>
    public LucideIconKind LocalIcon => Message.LocalKind switch
    {
        "history" => LucideIconKind.History,
        "changed" => LucideIconKind.FileCode,
        "checked" => LucideIconKind.CheckCircle,
        "opened" => LucideIconKind.FolderOpen,
        "saved" => LucideIconKind.CircleCheck,
        "stopped" => LucideIconKind.SquareStop,
        _ => LucideIconKind.Info,
    };

    /// <summary>
    /// The digest is Zensavex's record of the workflow's own conversation, always the same place and
    /// the same every time — the one Local line shaped like a document to open rather than words
    /// to read.
    /// </summary>
    public bool IsHistoryLine => IsLocalLine && Message.LocalKind == "history";

    [ObservableProperty] private bool showsDigestLink;

    [ObservableProperty] private bool isShown = true;
}

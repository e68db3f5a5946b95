using System.Linq;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One mailbox entry, shaped for the Agent feed: a kind badge + a friendly time, a
/// styled entry (command + output, a check's verdict, a tool call, a question awaiting the
/// operator), and overlong bodies folded to a head the operator opens on
/// demand - the Agent sidebar.</summary>
public sealed partial class AgentFeedItemViewModel : ObservableObject
{
    /// <summary>Lines of a long body kept when folded.</summary>
    public const int FoldedLines = 12;

    /// <summary>The records' <see cref="AgentFeedItem"/>.</summary>
    public AgentFeedItem Item { get; }

    /// <summary>
    /// Internal, so the item view models are built inside this assembly only. The item's Text is
    /// split as it is given, so it must not be null.
    /// </summary>
    internal AgentFeedItemViewModel(AgentFeedItem item)
    {
        // The fold is worked out once here, because the item's text is not read again for it.
        // IsShowingAll is the only state that changes afterwards.
        Item = item;
        // Splitting on '\n' alone leaves any '\r' on the line it ends, so CRLF text still counts
        // one line per break. A body with no newline gives one line and never folds.
        var lines = item.Text.Split('\n');
        // The && binds tighter than the or-pattern, so the whole is-pattern is tested first: only
        // a Command, Result or Check with more than FoldedLines lines folds. A 12-line body stays
        // whole; a 13-line body folds.
        IsFoldable = item.Kind is AgentFeedKind.Command or AgentFeedKind.ToolResult or AgentFeedKind.Check && lines.Length > FoldedLines;
        // The head keeps the first FoldedLines lines and adds an ellipsis line, so a 40-line
        // output shows 12 lines plus "…". A body that does not fold keeps its text unchanged.
        FoldedText = IsFoldable ? string.Join('\n', lines.Take(FoldedLines)) + "\n…" : item.Text;
    }

    /// <summary>The per-connector sequence.</summary>
    public long Seq => Item.Seq;

    /// <summary>The item's role.</summary>
    public AgentFeedKind Kind => Item.Kind;

    /// <summary>The time, HH:mm:ss, local.</summary>
    public string Time => Item.At.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether this is the agent's reply.</summary>
    public bool IsAssistant => Kind == AgentFeedKind.Assistant;

    /// <summary>Whether this is thinking.</summary>
    public bool IsThinking => Kind == AgentFeedKind.Thinking;

    /// <summary>Whether this is a command run.</summary>
    public bool IsCommand => Kind is AgentFeedKind.Command or AgentFeedKind.Check;

    /// <summary>Whether this is a programmatic check.</summary>
    public bool IsCheck => Kind == AgentFeedKind.Check;

    /// <summary>Whether this is a tool call or result.</summary>
    public bool IsTool => Kind is AgentFeedKind.ToolCall or AgentFeedKind.ToolResult;

    /// <summary>Whether this is the agent's question.</summary>
    public bool IsQuestion => Kind == AgentFeedKind.Question;

    /// <summary>Whether this is the operator's answer.</summary>
    public bool IsAnswer => Kind == AgentFeedKind.Answer;

    /// <summary>Whether this is a session start, a note, an error line or a turn end (quiet).</summary>
    public bool IsMeta => Kind is AgentFeedKind.Session or AgentFeedKind.Note or AgentFeedKind.Error or AgentFeedKind.TurnEnd;

    /// <summary>Whether this item is an error (a failed command or an error line).</summary>
    public bool IsError => Item.IsError || Kind == AgentFeedKind.Error
        || (IsCommand && Item.ExitCode is int code && code != 0);

    /// <summary>The tool name of a tool call or result.</summary>
    public string Tool => Item.Tool;

    /// <summary>Whether the item names a tool.</summary>
    public bool HasTool => !string.IsNullOrWhiteSpace(Item.Tool);

    /// <summary>The exit code of a command, if known.</summary>
    public string? ExitText => Item.ExitCode is int code ? "exit " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>Whether the item carries an exit code.</summary>
    public bool HasExit => ExitText != null;

    /// <summary>Whether a huge body was capped at arrival.</summary>
    public bool IsTruncated => Item.Truncated;

    /// <summary>The kind badge label.</summary>
    public string Label => Kind switch
    {
        AgentFeedKind.Session => "Session",
        AgentFeedKind.Thinking => "Thinking",
        AgentFeedKind.Command => "Command",
        AgentFeedKind.Check => "Check",
        AgentFeedKind.ToolCall => "Tool",
        AgentFeedKind.ToolResult => "Result",
        AgentFeedKind.Question => "Question",
        AgentFeedKind.Answer => "Answer",
        AgentFeedKind.Note => "Note",
        AgentFeedKind.Error => "Error",
        AgentFeedKind.TurnEnd => "Turn ended",
        _ => "Agent",
    };

    /// <summary>The kind badge icon.</summary>
    public LucideIconKind Icon => Kind switch
    {
        AgentFeedKind.Session => LucideIconKind.Play,
        AgentFeedKind.Thinking => LucideIconKind.Sparkles,
        AgentFeedKind.Command => LucideIconKind.SquareTerminal,
        AgentFeedKind.Check => LucideIconKind.ShieldCheck,
        AgentFeedKind.ToolCall or AgentFeedKind.ToolResult => LucideIconKind.Box,
        AgentFeedKind.Question => LucideIconKind.MessageCircleQuestionMark,
        AgentFeedKind.Answer => LucideIconKind.User,
        AgentFeedKind.Error => LucideIconKind.TriangleAlert,
        AgentFeedKind.TurnEnd => LucideIconKind.CircleCheck,
        _ => LucideIconKind.Bot,
    };

    /// <summary>Whether the body is folded: overlong command output, a result, or a check.</summary>
    public bool IsFoldable { get; }

    /// <summary>The folded head.</summary>
    public string FoldedText { get; }

    /// <summary>The body shown: the head when folded, else the whole thing.</summary>
    public string Shown => IsFoldable && !IsShowingAll ? FoldedText : Item.Text;

    /// <summary>Whether the body is folded (the Show-all pill is enabled).</summary>
    public bool CanShowAll => IsFoldable && !IsShowingAll;

    /// <summary>Whether the operator opened the whole body.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Shown), nameof(CanShowAll))]
    public partial bool IsShowingAll { get; set; }

    /// <summary>
    /// The fold is one-way: nothing here sets IsShowingAll back to false. Setting it raises change
    /// notices for Shown and CanShowAll, so the body and the pill update together.
    /// </summary>
    [RelayCommand]
    private void ShowAll() => IsShowingAll = true;
}

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One option the run offers as a chip (specification UI/07 §3.2).
/// </summary>
public sealed partial class WorkflowRunOptionViewModel : ObservableObject
{
    /// <summary>
    /// The owning question's chip handler. It receives this option's text and decides what else
    /// goes with the answer.
    /// </summary>
    private readonly Func<string, Task> choose;

    /// <summary>
    /// Whether the option counts as recommended is worked out by the question, not here, so every
    /// chip on a card uses the same rule.
    /// </summary>
    public WorkflowRunOptionViewModel(string option, bool isRecommended, Func<string, Task> choose)
    {
        this.choose = choose;
        Option = option;
        IsRecommended = isRecommended;
    }

    /// <summary>
    /// The option text exactly as the record gave it; it is also what the chooser receives.
    /// </summary>
    public string Option { get; }

    /// <summary>
    /// Whether the record recommended this option (carried by a
    /// <c>[Recommended: …]</c> clause). It is <em>presentation</em>: a
    /// recommendation is not an answer, and does nothing until the reader
    /// picks (specification UI/07 §3.2 — "the recommended option marked as
    /// recommended, not pre-chosen or auto-selected").
    /// </summary>
    public bool IsRecommended { get; }

    /// <summary>Chooses this option, carrying the reader's free-text reply with it.</summary>
    [RelayCommand]
    private Task ChooseAsync() => choose(Option);
}

/// <summary>
/// One pending question the run stopped for, with its answer affordance
/// (specification UI/07 §3.2 — one of the chat-card pending cards).
/// </summary>
/// <remarks>
/// <para>
/// The text is the agent's own words. <c>Question</c> carries no speaker
/// identity, and this surface is not the one that says it — the feed above is
/// its author ("the card is the agent's question", specification UI/07 §3.2),
/// so the card repeats neither a name nor the fact that an agent asked.
/// </para>
/// <para>
/// <see cref="IsSending"/>/<see cref="Error"/> belong to this question and no
/// other: two questions can be answered in whatever order the reader reaches
/// them, and one answer's progress must not repaint another card's send
/// action.
/// </para>
/// </remarks>
public sealed partial class WorkflowRunQuestionViewModel : ObservableObject
{
    /// <summary>
    /// Sends an option (or null) and a text (or null). It returns null on success, or a refusal
    /// message to show. An exception counts as a failure to send.
    /// </summary>
    private readonly Func<string?, string?, Task<string?>> answer;

    /// <summary>
    /// Internal, so only code in this assembly builds question rows and supplies the answer
    /// callback.
    /// </summary>
    internal WorkflowRunQuestionViewModel(WorkflowRunQuestion question, string stageName,
        int othersWaiting, Func<string?, string?, Task<string?>> answer)
    {
        Question = question;
        StageName = stageName;
        OthersWaiting = othersWaiting;
        this.answer = answer;

        // Zero or a negative count gives no indicator. One uses the singular wording; two or more
        // use the count, for example 3 gives "3 more questions are waiting."
        OthersText = othersWaiting switch
        {
            <= 0 => null,
            1 => "1 more question is waiting.",
            _ => $"{othersWaiting} more questions are waiting.",
        };

        // Chips follow the record's option order. Each one is marked against the same
        // recommendation and routed back through ChooseAsync.
        foreach (var option in question.Options)
            Options.Add(new WorkflowRunOptionViewModel(option,
                IsRecommendation(question.Recommendation, option), ChooseAsync));
    }

    /// <summary>The record's question, unedited.</summary>
    public WorkflowRunQuestion Question { get; }

    /// <summary>The record's <c>id=</c>, kept on the row for automation and
    /// for telling two same-text questions apart.</summary>
    public string QuestionId => Question.QuestionId;

    /// <summary>The stage the question is waiting on — the row's one
    /// orientation link, since the feed is one stream and not per-stage
    /// cards.</summary>
    public string StageName { get; }

    /// <summary>The question text, exactly as the run wrote it (§3.2 — never
    /// reworded).</summary>
    public string Text => Question.Text;

    /// <summary>The trimmed <c>[Recommended: …]</c> body, or null when the
    /// record offered none — and the card then reads identically to one that
    /// never heard of a recommendation.</summary>
    public string? Recommendation =>
        string.IsNullOrWhiteSpace(Question.Recommendation) ? null : Question.Recommendation.Trim();

    /// <summary>Whether the record recommended anything (specification UI/07
    /// §3.2). A recommendation is not an answer: it is narration beside the
    /// options, never a chip picked out of them.</summary>
    public bool HasRecommendation => Recommendation is not null;

    /// <summary>The choice chips (§3.2): tapping one answers in one step.</summary>
    public ObservableCollection<WorkflowRunOptionViewModel> Options { get; } = new();

    /// <summary>Whether the question offered any choices at all.</summary>
    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// The reader's free-text answer, shared by the reply box and any chip
    /// tapped meanwhile (specification UI/07 §3.2).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotNull]
    private string replyText = string.Empty;

    /// <summary>Whether the backend would accept free text (§3.2 — a question
    /// may offer choices only). Off means the reply box is absent.</summary>
    public bool AllowFreeText => Question.AllowFreeText;

    /// <summary>The stacking indicator ("1 more question is waiting."), or
    /// null when this is the run's only pending question (specification
    /// UI/07 §3.2).</summary>
    public string? OthersText { get; }

    /// <summary>The number of pending questions that preceded this one in the
    /// backend's order.</summary>
    public int OthersWaiting { get; }

    /// <summary>Whether the stacking indicator is shown (specification UI/07
    /// §3.2).</summary>
    public bool HasOthers => OthersText is not null;

    /// <summary>Whether an answer is being sent for this question.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool isSending;

    /// <summary>What this question's last failed answer said, or null
    /// (specification UI/07 §3.2 — the per-row error cell).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? error;

    /// <summary>Whether to show <see cref="Error"/>.</summary>
    public bool HasError => Error is not null;

    /// <summary>
    /// Free-text sending needs three things: no send in progress, a question that accepts free
    /// text, and a reply that is not just whitespace.
    /// </summary>
    private bool CanSend() => !IsSending && AllowFreeText && !string.IsNullOrWhiteSpace(ReplyText);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Checked again because the command can run before its CanExecute state refreshes. This
        // keeps a second send from starting.
        if (!CanSend())
            return;
        await SubmitAsync(option: null, ReplyText.Trim());
    }

    private async Task ChooseAsync(string option)
    {
        // A chip tap while a send is in progress is dropped, so only one answer is ever in flight
        // for this question.
        if (IsSending)
            return;
        // A chip answers with whatever free text the reader typed as well
        // (specification UI/07 §3.2): the selection and the reply travel
        // together, never one instead of the other.
        var text = AllowFreeText && !string.IsNullOrWhiteSpace(ReplyText) ? ReplyText.Trim() : null;
        // With free text off or an empty reply, text is null and only the option is sent.
        await SubmitAsync(option, text);
    }

    private async Task SubmitAsync(string? option, string? text)
    {
        // Set before awaiting, so CanSend and the chip guard block repeat sends for the whole
        // round trip.
        IsSending = true;
        // A new attempt clears the previous failure, so an old error never sits beside a new
        // answer.
        Error = null;
        try
        {
            // A non-null result is the backend's refusal. It is shown as given, and the reply is
            // kept so the reader can change it and retry.
            var refusal = await answer(option, text);
            if (refusal is not null)
            {
                Error = refusal;
                return;
            }
            // The reply is cleared only after an accepted answer. A refused or failed send keeps
            // what the reader typed.
            ReplyText = string.Empty;
        }
        catch (Exception)
        {
            // The workflow surface lives on the shell's critical path: never
            // surface raw exception text (ADR-014).
            Error = "Zensavex could not send the answer. Try again.";
        }
        finally
        {
            // Released on every path, including refusal and exception, so the card never stays
            // stuck in sending.
            IsSending = false;
        }
    }

    /// <summary>Whether the trimmed recommendation starts with this option's
    /// text, ignoring case. A recommendation rarely equals an option exactly;
    /// equality would leave the hint nowhere to appear.</summary>
    private static bool IsRecommendation(string? recommendation, string option) =>
        !string.IsNullOrWhiteSpace(recommendation)
        && recommendation.Trim().StartsWith(option, StringComparison.OrdinalIgnoreCase);
}

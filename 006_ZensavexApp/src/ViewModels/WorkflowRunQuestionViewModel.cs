using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A stage's open question, as the run detail shows it: the question, each
/// option with the recommendation called out, an optional reply, and what is
/// still waiting behind it.
/// </summary>
public sealed partial class WorkflowRunQuestionViewModel : ObservableObject
{
    private readonly Func<string, string?, Task<string?>> _answer;

    internal WorkflowRunQuestionViewModel(
        WorkflowRunQuestion question,
        string stageName,
        int othersWaiting,
        Func<string, string?, Task<string?>> answer) : base()
    {
        Question = question;
        StageName = stageName;
        OthersWaiting = othersWaiting;
        _answer = answer;

        // Counts below zero are read as none, so no message shows for zero or negative input.
        OthersText = othersWaiting switch
        {
            <= 0 => null,
            1 => "1 more question is waiting.",
            _ => $"{othersWaiting} more questions are waiting.",
        };

        // Options are built once, in the order the question lists them, and the list is never
        // rebuilt afterwards.
        foreach (var option in question.Options)
            Options.Add(new WorkflowRunOptionViewModel(
                option,
                IsRecommendation(question.Recommendation, option),
                ChooseAsync));
    }

    public WorkflowRunQuestion Question { get; }

    public string QuestionId => Question.QuestionId;

    public string StageName { get; }

    public string Text => Question.Text;

    /// <summary>The recommended option, or null when there is none.</summary>
    public string? Recommendation => string.IsNullOrWhiteSpace(Question.Recommendation)
        ? null
        : Question.Recommendation.Trim();

    public bool HasRecommendation => Recommendation is not null;

    public ObservableCollection<WorkflowRunOptionViewModel> Options { get; } = new();

    public bool HasOptions => Options.Count > 0;

    /// <summary>Whether this stage accepts a typed reply instead of or alongside options.</summary>
    public bool AllowFreeText => Question.AllowFreeText;

    /// <summary>The reply being composed for a typed answer.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _replyText = string.Empty;

    /// <summary>How many more questions are waiting, e.g. "1 more question is waiting.", or null when none.</summary>
    public string? OthersText { get; }

    public int OthersWaiting { get; }

    public bool HasOthers => OthersText is not null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public bool HasError => Error is not null;

    /// <summary>
    /// The command stays off unless free text is allowed and the reply has something other than
    /// whitespace in it.
    /// </summary>
    private bool CanSend() => !IsSending
                              && AllowFreeText
                              && !string.IsNullOrWhiteSpace(ReplyText);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Checked again because the command can still be run directly after state has changed.
        if (!CanSend()) return;
        await SubmitAsync(option: null, ReplyText.Trim());
    }

    /// <summary>Chooses a named option, carrying any reply typed too.</summary>
    private async Task ChooseAsync(string option)
    {
        if (IsSending) return;
        // A reply that is only whitespace goes out as null rather than as an empty string.
        var text = AllowFreeText && !string.IsNullOrWhiteSpace(ReplyText) ? ReplyText.Trim() : null;
        await SubmitAsync(option, text);
    }

    private async Task SubmitAsync(string? option, string? text)
    {
        // Setting this turns Send off through CanSend and makes option choices return early, which
        // stops a second submit from starting.
        IsSending = true;
        Error = null;
        try
        {
            // A typed-only reply gives a null option here, and the handler has to accept that.
            var answered = await _answer(option!, text);

            // Null is the answer being accepted.
            if (answered is null)
            {
                // The composed reply is cleared only on success; on an error it is kept so the
                // reviewer can try again.
                ReplyText = string.Empty;
                return;
            }

            Error = answered;
        }
        catch (Exception)
        {
            // Every exception turns into the same message shown to the reviewer, so the page never
            // sees a failure.
            Error = "Zensavex could not send the answer. Try again.";
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>
    /// This is a prefix match that ignores case, so a recommendation "Approve - tests pass" marks
    /// the option "Approve". A short option like "A" would also match "Approve", and more than one
    /// option can be marked.
    /// </summary>
    private static bool IsRecommendation(string? recommendation, string option)
        => !string.IsNullOrWhiteSpace(recommendation)
           && recommendation.Trim().StartsWith(option, StringComparison.OrdinalIgnoreCase);
}

using CommunityToolkit.Mvvm.ComponentModel;

using System;

using Zensavex.Application.Services.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One named way a timeline <see cref="WorkflowStageRowViewModel"/> ends: the label, where it leads, and — on a decision's row — whether it is the answer
/// the person has already given or the one the job is waiting for.
/// </summary>
/// <remarks>
/// <para>The two tags are mutually exclusive by construction: "Your answer" is drawn only while the outcome is not awaiting, and "Awaiting your answer" replaces
/// the target while the row is the question the job is on.</para>
/// </remarks>
public sealed partial class WorkflowStageOutcomeViewModel : ObservableObject
{
    /// <summary>The tag on an outcome of the question the job is waiting on.</summary>
    public const string AwaitingText = "Awaiting your answer";

    /// <summary>True while the question this outcome answers is the question this job is on. "Your answer" — <see cref="IsYourAnswer"/> — is this outcome
    /// by name; this says the job is on the decision those names belong to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTarget), nameof(ShowsLoop), nameof(ShowsYourAnswer), nameof(AccessibleText))]
    private bool isAwaiting;

    /// <summary>
    /// The flags are fixed at construction; only IsAwaiting changes afterwards, through the owning
    /// row's ShowOpenQuestion, and every derived tag reads it live.
    /// </summary>
    public WorkflowStageOutcomeViewModel(WorkflowStageOutcome outcome, bool hasLoop, bool isYourAnswer)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // HasLoop is computed before TargetText because the switch below reads it to decide
        // whether to prefix "back to".
        Outcome = outcome;
        // A forward target has no loop to name. A back target names one only when it reaches a stage the timeline draws.
        HasLoop = hasLoop && outcome.IsBack && outcome.ToNodeId is not null;
        // IsYourAnswer stays true even while awaiting; ShowsYourAnswer is what hides the tag, so
        // clearing the awaiting state brings it back without rebuilding the row.
        IsYourAnswer = isYourAnswer;

        // Forward: "Target". Back without a loop path: "back to Target". Back with one: "Target" — the loop line says the rest.
        // No target at all: "nothing follows".
        TargetText = outcome.ToName switch
        {
            { } name when outcome.IsBack && !HasLoop => "back to " + name,
            { } name => name,
            null => "nothing follows",
        };
    }

    /// <summary>The outcome this row shows.</summary>
    public WorkflowStageOutcome Outcome { get; }

    /// <summary>The outcome's own label, exactly as the graph named it.</summary>
    public string Label => Outcome.Label;

    /// <summary>Where the outcome leads, as the card draws it: the target's name, "back to …" when it leads back and no loop path is drawn, or "nothing
    /// follows" when it leads nowhere.</summary>
    public string TargetText { get; }

    /// <summary>True when the outcome leads nowhere.</summary>
    public bool IsDeadEnd => Outcome.ToName is null;

    /// <summary>True when a back outcome reaches a stage drawn above its row, so the card draws a loop for it.</summary>
    public bool HasLoop { get; }

    /// <summary>True while the target is drawn; false while <see cref="AwaitingText"/> stands in for it.</summary>
    public bool ShowsTarget => !IsAwaiting;

    /// <summary>True when the loop is drawn: the outcome has one and is not awaiting an answer.</summary>
    public bool ShowsLoop => HasLoop && !IsAwaiting;

    /// <summary>True on the outcome the human answered with.</summary>
    public bool IsYourAnswer { get; }

    /// <summary>True when the "Your answer" tag is drawn: an awaiting question has no answer yet.</summary>
    public bool ShowsYourAnswer => IsYourAnswer && !IsAwaiting;

    /// <summary>One sentence for this outcome as the card draws it, for its automation name.</summary>
    public string AccessibleText
    {
        get
        {
            // Outside the awaiting state the sentence matches the card, e.g. "Approve → back to
            // Review, your answer".
            if (!IsAwaiting)
            {
                return WorkflowStageRowViewModel.OutcomeText(Outcome) + (IsYourAnswer ? ", " + WorkflowStageRowViewModel.YourAnswerTag.ToLowerInvariant() : "");
            }

            // While awaiting, the target and the answer tag are both hidden on the card, so the
            // sentence names only the label and the awaiting tag.
            return Outcome.Label + " → " + AwaitingText;
        }
    }
}

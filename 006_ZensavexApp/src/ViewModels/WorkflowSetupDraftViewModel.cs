/*
 * Turns a setup snapshot and the current proposal into the flags and strings the draft pane binds
 * to. Apply recomputes every derived property on each call. It rebuilds the visible reasons only
 * when the proposal reference changes. ToggleReasons flips the expansion state and rebuilds them
 * as well. ShowReasons reads Proposal and IsEvidenceExpanded, so Proposal has to be assigned
 * before it runs.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>The draft pane: the proposal, whether it can be saved and the reasons it is built from.</summary>
public sealed partial class WorkflowSetupDraftViewModel : ObservableObject
{
    public const string DraftEyebrow = "DRAFT";
    public const string ReadyEyebrow = "READY TO SAVE";
    public const string YourVersionEyebrow = "YOUR VERSION";
    public const string SavedEyebrow = "SAVED";

    public const string OpenQuestionText = "1 open question";
    public const string ChangedOnDiskText =
        "This workflow's file changed on disk after the assistant opened it. "
        + "Save your version as a copy — the file stays as it is.";
    public const string AskFirstLine = "Zensavex asks you before a triggered run starts";
    public const string AutoStartLine = "Triggered runs start by themselves";

    /// <summary>
    /// How many reasons stay visible while collapsed: with 5 reasons, 2 show and the label reads "3
    /// more reasons".
    /// </summary>
    public const int ReasonsShown = 2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProposal), nameof(HasNoProposal))]
    private WorkflowSetupProposalViewModel? proposal;
    [ObservableProperty] private string eyebrow = DraftEyebrow;
    [ObservableProperty] private bool isReadyToSave;
    [ObservableProperty] private bool hasOpenQuestion;
    [ObservableProperty] private bool isChangedOnDisk;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartPolicyLine))]
    private string? startPolicyLine;
    [ObservableProperty] private bool isAutoStart;
    [ObservableProperty] private bool isAnalyzing;
    [ObservableProperty] private string noDraftText = "No draft yet.";
    [ObservableProperty] private bool isEvidenceExpanded;
    [ObservableProperty] private IReadOnlyList<WorkflowSetupEvidenceViewModel> shownEvidence = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMoreReasons))]
    private string? moreReasonsLabel;

    /// <summary>The question in full, for the card's first line.</summary>
    [ObservableProperty] private SetupDecision? decides;

    /// <summary>The reply that answered the current question, for that card's second line.</summary>
    [ObservableProperty] private SetupDecision? answered;

    public bool HasProposal => Proposal is not null;

    public bool HasNoProposal => Proposal is null;

    public bool HasStartPolicyLine => StartPolicyLine is not null;

    public bool HasMoreReasons => MoreReasonsLabel is not null;

    internal void Apply(
        SetupSnapshot snapshot,
        WorkflowSetupProposalViewModel? proposal,
        WorkflowStartPolicy? startPolicy,
        string agentName)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // This is compared before Proposal is overwritten. Passing the same instance again leaves
        // ShownEvidence as it was. A new instance rebuilds it but keeps the current expansion
        // state.
        var proposalChanged = !ReferenceEquals(Proposal, proposal);

        Proposal = proposal;
        HasOpenQuestion = proposal is not null
            && snapshot.Question is not null
            && snapshot.Phase != SetupPhase.Saved;
        IsChangedOnDisk = proposal is not null
            && snapshot.CanSaveAsCopy
            && snapshot.Phase != SetupPhase.Saved;
        var block = snapshot.SaveBlocked;
        // A Saved block still counts as ready, so a saved draft keeps its ready state while the
        // eyebrow reads SAVED.
        IsReadyToSave = proposal is not null
            && (block == SetupSaveBlock.None || block == SetupSaveBlock.Saved);
        // Precedence runs Saved, then changed on disk, then a None block giving READY TO SAVE; any
        // other block stays DRAFT. IsChangedOnDisk was assigned just above, so this reads this
        // call's value.
        Eyebrow = block == SetupSaveBlock.Saved
            ? SavedEyebrow
            : IsChangedOnDisk
                ? YourVersionEyebrow
                : block == SetupSaveBlock.None ? ReadyEyebrow : DraftEyebrow;
        Decides = snapshot.Question?.Decides;
        Answered = proposal?.Proposal.Answered;
        // A null policy falls back to the default run settings' start policy, so IsAutoStart is
        // always decided.
        var policy = startPolicy ?? WorkflowRunSettings.Default.Start;
        IsAutoStart = policy == WorkflowStartPolicy.Auto;
        // Only a triggered proposal gets a start-policy line; otherwise null hides it through
        // HasStartPolicyLine.
        StartPolicyLine = proposal is { IsTriggered: true }
            ? IsAutoStart ? AutoStartLine : AskFirstLine
            : null;
        // Being busy with no proposal yet counts as analysing, and only then does the agent name
        // appear in the empty-state text.
        IsAnalyzing = proposal is null && snapshot.IsBusy;
        NoDraftText = IsAnalyzing
            ? "No draft yet. It appears here as soon as " + agentName + " finds a routine."
            : "No draft yet.";
        if (proposalChanged)
        {
            ShowReasons();
        }
    }

    [RelayCommand]
    private void ToggleReasons()
    {
        IsEvidenceExpanded = !IsEvidenceExpanded;
        ShowReasons();
    }

    private void ShowReasons()
    {
        // A null proposal gives an empty list, so hidden is -2 and both the shown list and the
        // label clear.
        var all = Proposal?.Evidence ?? [];
        var hidden = all.Count - ReasonsShown;
        // The list is trimmed only while collapsed and when more than two reasons exist. With 3
        // reasons collapsed, the first 2 show and the label reads "1 more reason". Expanded, all 3
        // show and the label reads "Fewer reasons".
        ShownEvidence = !IsEvidenceExpanded && hidden > 0
            ? [.. all.Take(ReasonsShown)]
            : all;
        MoreReasonsLabel = hidden <= 0
            ? null
            : IsEvidenceExpanded
                ? "Fewer reasons"
                : hidden == 1 ? "1 more reason" : hidden + " more reasons";
    }
}

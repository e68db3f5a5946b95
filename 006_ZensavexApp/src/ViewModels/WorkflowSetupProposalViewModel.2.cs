using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One proposal the agent produced, shown as the diff against the workflow it edits plus the evidence
/// and the warnings. Nothing is saved until the user chooses to, and even then the result is a copy.
/// </summary>
public sealed partial class WorkflowSetupProposalViewModel
{
    public WorkflowSetupProposalViewModel(SetupProposal proposal)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        Proposal = proposal;
        Changes = WorkflowProposalDiff.Describe(proposal.Diff);
        Evidence = [.. proposal.Evidence.Select(e => new WorkflowSetupEvidenceViewModel(e))];
        Elements = [.. proposal.Elements.Select(e => new WorkflowSetupElementViewModel(e))];

        // Which stages the diff reached, so the graph can show the change instead of the words for it.
        var document = WorkflowDocuments.Parse(proposal.Yaml).Document;
        // An empty diff passes null as the touched set, so no stage is marked as changed.
        Stages = document is null
            ? []
            : WorkflowStageRowViewModel.For(document.Graph,
                proposal.Diff.IsDefaultOrEmpty ? null : WorkflowProposalDiff.TouchedNodes(proposal.Diff));
    }

    public SetupProposal Proposal { get; }

    public int Revision => Proposal.Revision;

    public string Name => Proposal.Name;

    public string? Description => string.IsNullOrWhiteSpace(Proposal.Description) ? null : Proposal.Description.Trim();

    public bool HasDescription => Description is not null;

    /// <summary>What changes, in words. Never the YAML, which the app owns.</summary>
    public IReadOnlyList<string> Changes { get; }

    public bool HasChanges => Changes.Count > 0;

    public IReadOnlyList<WorkflowSetupEvidenceViewModel> Evidence { get; }

    public bool HasEvidence => Evidence.Count > 0;

    public bool IsUnverified => Proposal.Unverified;

    /// <summary>
    /// Reads the proposal's immutable array directly; HasWarnings covers a default array, which
    /// this getter would not.
    /// </summary>
    public IReadOnlyList<string> Warnings => Proposal.Warnings;

    public bool HasWarnings => !Proposal.Warnings.IsDefaultOrEmpty;

    public IReadOnlyList<WorkflowSetupElementViewModel> Elements { get; }

    public bool HasElements => Elements.Count > 0;

    /// <summary>The staged graph the proposal builds, laid out the way the editor lays out a workflow.</summary>
    public IReadOnlyList<WorkflowStageRowViewModel> Stages { get; }

    /// <summary>
    /// Invariant culture keeps the count's digits the same whatever the user's locale.
    /// </summary>
    public string StagesHeading => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"STAGES · {Stages.Count}");

    /// <summary>The whole proposal as YAML, for the raw view. Nothing here edits the file it names.</summary>
    public string Yaml => Proposal.Yaml;
}

using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup
{
    /// <summary>
    /// The reviewable outcome of one setup turn: the workflow the analyst assembled (with its
    /// YAML — a normal rules-based workflow the user can read, edit, run, and use as a template),
    /// plus the analyst's rationale, the diff, the cited evidence, the unverified flag, and any
    /// parked elements. Nothing here runs: the workflow is saved — and is executable — only after
    /// the user applies the proposal.
    /// </summary>
    /// <param name="Name">The workflow's display name.</param>
    /// <param name="Description">What the workflow does (ADO renders this beside the saved query).</param>
    /// <param name="Yaml">The proposed workflow YAML, exactly as it would be saved on disk.</param>
    /// <param name="Unverified">
    /// True when the model's answer could not be grounded in a read probe: the user is told the
    /// workflow is unverified, and applying it is gated behind an explicit acknowledgement.
    /// </param>
    public sealed record SetupProposal(
        string Name,
        string Description,
        string Yaml,
        ImmutableArray<string> Changes,
        ImmutableArray<WorkflowProposalChange> Diff,
        ImmutableArray<SetupEvidence> Evidence,
        bool Unverified,
        ImmutableArray<string> Warnings,
        ImmutableArray<SetupProposedElement> Elements,
        SetupRulesDraft Rules,
        int Revision)
    {
        /// <summary>Gets the reasons the analyst gave for its answers.</summary>
        public ImmutableArray<string> Changes { get; init; } = RunCollections.OrEmpty(Changes);

        /// <summary>Gets the line-level diff between the current workflow and the proposal (empty for a new one).</summary>
        public ImmutableArray<WorkflowProposalChange> Diff { get; init; } = RunCollections.OrEmpty(Diff);

        /// <summary>Gets the evidence the proposal cites.</summary>
        public ImmutableArray<SetupEvidence> Evidence { get; init; } = RunCollections.OrEmpty(Evidence);

        /// <summary>Gets the warnings (unknown fields, unverified answers).</summary>
        public ImmutableArray<string> Warnings { get; init; } = RunCollections.OrEmpty(Warnings);

        /// <summary>Gets the per-candidate decisions — the accountability view (chosen / excluded / ambiguous).</summary>
        public ImmutableArray<SetupProposedElement> Elements { get; init; } = RunCollections.OrEmpty(Elements);

        /// <summary>Gets the warnings about repositories the workflow names that Zensavex does not open.</summary>
        public ImmutableArray<string> RepositoryWarnings { get; init => field = RunCollections.OrEmpty(value); } = ImmutableArray<string>.Empty;

        /// <summary>Gets the decision this draft already carries the answer to; null when none.</summary>
        public SetupDecision? Answered { get; init; }
    }

    /// <summary>
    /// Best-effort connection-shape guidance the user sees when their token cannot satisfy
    /// discovery, with the exact values their ADO org needs (derived deterministically from the
    /// server URL — never guessed or hard-coded).
    /// </summary>
    public sealed record SetupConnectionHelp(
        string Kind,
        string Title,
        string Reason,
        ImmutableArray<string> Steps,
        string TokenPageUrl,
        string SettingsPane,
        string ProjectKey,
        string SampleIssue)
    {
        /// <summary>Gets concrete steps, most-relevant first.</summary>
        public ImmutableArray<string> Steps { get; init; } = RunCollections.OrEmpty(Steps);
    }
}

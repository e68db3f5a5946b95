using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Everything the setup panel has to show at one moment. One straight value, because the
/// workflow stays on screen while Zensavex is still reading it, and the draft already in hand can
/// be saved any time - the snapshot says which of those is true. Secret-free: detections and
/// proposals only ever hold variable *names*, so this is safe to hand out, log and round-trip.
/// </summary>
public sealed record SetupSnapshot
{
    /// <summary>Nothing open at all - the panel shows the one question.</summary>
    public static SetupSnapshot Empty { get; } = new(
        SetupPhase.Idle, SetupMode.None, ImmutableArray<SetupMessage>.Empty,
        null, null, null, null, null, null, null, false, null, null, false,
        ImmutableArray<SetupStatusCheck>.Empty, "en");

    /// <summary>The five things a Flow 2 has to say before Zensavex can describe it.</summary>
    private static readonly string[] RequiredInterviewFields = ["result", "trigger", "scope", "destination", "failure"];

    /// <summary>
    /// Names every field; what <see cref="Empty"/> stands for until the model knows
    /// better.
    /// </summary>
    public SetupSnapshot(
        SetupPhase Phase, SetupMode Mode, ImmutableArray<SetupMessage> Messages,
        SetupQuestion? Question, SetupProposal? Proposal, SetupConnectionHelp? Connection,
        SetupFailure? Failure, string? SavedId, string? Engine, string? DigestText,
        bool IsBusy, string? BusyText, string? EditingId, bool CanSaveAsCopy,
        ImmutableArray<SetupStatusCheck> Verified, string Language)
    {
        this.Phase = Phase;
        this.Mode = Mode;
        // Messages goes through RunCollections.OrEmpty both here and in its init accessor. This
        // way both the constructor and a with-expression store a normalized array, and callers can
        // enumerate it without checking IsDefault.
        this.Messages = RunCollections.OrEmpty(Messages);
        this.Question = Question;
        this.Proposal = Proposal;
        this.Connection = Connection;
        this.Failure = Failure;
        this.SavedId = SavedId;
        this.Engine = Engine;
        this.DigestText = DigestText;
        this.IsBusy = IsBusy;
        this.BusyText = BusyText;
        this.EditingId = EditingId;
        this.CanSaveAsCopy = CanSaveAsCopy;
        // Verified is normalized the same way as Messages, so Empty and every copy made by a
        // with-expression hold a usable array.
        this.Verified = RunCollections.OrEmpty(Verified);
        // Language is stored as passed. Empty sets it to "en", and the constructor applies no
        // fallback of its own.
        this.Language = Language;
    }

    /// <summary>
    /// Phase is one of the two values SaveBlocked reads first. Saved, Analyzing and Refining each
    /// decide the block before the proposal's content is looked at.
    /// </summary>
    public SetupPhase Phase { get; init; }

    public SetupMode Mode { get; init; }

    /// <summary>Chat the panel shows, oldest first; every entry is a client message of a run.</summary>
    public ImmutableArray<SetupMessage> Messages { get; init => field = RunCollections.OrEmpty(value); }

    /// <summary>The one open question, when there is one.</summary>
    public SetupQuestion? Question { get; init; }

    /// <summary>
    /// The draft, once one exists. <see cref="SetupProposal.Content"/> is whatever Zensavex last
    /// built, corrected or loaded - the same text that goes on disk if the workflow is saved
    /// now. Null while the first draft is still being written.
    /// </summary>
    public SetupProposal? Proposal { get; init; }

    /// <summary>The open engine, when the one key that keeps setup from a local model is missing.</summary>
    public SetupConnectionHelp? Connection { get; init; }

    /// <summary>The open retry notice, when Zensavex could not get the model's answer to verify.</summary>
    public SetupFailure? Failure { get; init; }

    /// <summary>The new workflow's id, once it is saved. Null while it is not.</summary>
    public string? SavedId { get; init; }

    /// <summary>
    /// The engine id the open setup run is using, negotiated from the client when setup
    /// starts. <see cref="WorkflowSetupAgentEngines.NativeId"/> is the under-the-hood path;
    /// an extension broker's id is what the client was willing to run.
    /// </summary>
    public string? Engine { get; init; }

    /// <summary>
    /// The basis of the current plain-language restatement. Present separately from the
    /// user's correction wording because several restatements can be made against the same
    /// analyzer basis while one of them is being checked.
    /// </summary>
    public string? DigestText { get; init; }

    /// <summary>
    /// True while Zensavex is reading the workflow, writing a reply or checking a draft.
    /// <see cref="BusyText"/> says which; both exist only then.
    /// </summary>
    public bool IsBusy { get; init; }

    /// <summary>On the working indicator's line, e.g. "Reading …". Filled only while busy.</summary>
    public string? BusyText { get; init; }

    /// <summary>
    /// The saved workflow the panel is editing, when there is one. Null means setup opens a
    /// new file on save. A save that finds this file changed since it was opened still writes
    /// (as a copy) - the panel never silently loses the user's chat or draft.
    /// </summary>
    public string? EditingId { get; init; }

    /// <summary>
    /// True when saving now would not overwrite what is on disk: either nothing is being
    /// edited, or the file still changed behind Zensavex's back. That second case only matters
    /// to the copy label - Save itself is never closed over a changed file.
    /// </summary>
    public bool CanSaveAsCopy { get; init; }

    /// <summary>
    /// True when there is no discovery, or when it is confirmed, has an idea and every
    /// required interview field has an answer.
    /// </summary>
    internal bool DiscoveryReady =>
        Discovery is not { } d
        || (d.Confirmed && d.Idea is not null && RequiredInterviewFields.All(
            k => d.Answers.TryGetValue(k, out var a) && !string.IsNullOrWhiteSpace(a)));

    /// <summary>
    /// DiscoveryReady does not read this property. It also takes no part in SaveBlocked.
    /// </summary>
    public string Language { get; init; }

    /// <summary>Its absolute source of truth: the confirmed full paragraph, return contract, and guarded proof example.</summary>
    public SetupDiscoveryState? Discovery { get; init; }

    /// <summary>
    /// The exact revision an accepted discovery preview is waiting to prove. It is the only
    /// revision the dedicated Accept command may stamp, preventing both an unrelated HistoryDigest
    /// acknowledgement and a later generator success from becoming discovery consent.
    /// </summary>
    public string? PendingPreviewHash { get; init; }

    /// <summary>
    /// The last HistoryDigest basis Zensavex associated with the current confirmed discovery.
    /// When this changes, the old behavioral profile is deliberately cleared before Flow 2
    /// generates the next exact preview.
    /// </summary>
    public string? DiscoveryBasisHash { get; init; }

    /// <summary>
    /// A guarded transient example of the confirmed workflow booking itself, not just one piece of
    /// evidence. It becomes a permanent generation proof only through the pending-preview action.
    /// </summary>
    [JsonIgnore]
    public string? DiscoveryExamples { get; init; }

    /// <summary>
    /// The checks that already stood when setup opened, as <see cref="SetupToolStatus"/>
    /// describes them - one per required provider tool, customs and registered MCP servers
    /// included. Shown only while they "No change needed": a merely unreported registrar is
    /// never recorded here at all, so it falls silent once the workflow runs - the
    /// registration happens then, and a check Zensavex cannot prove is not worth standing
    /// around in every sentence of the panel.
    /// </summary>
    public ImmutableArray<SetupStatusCheck> Verified { get; init => field = RunCollections.OrEmpty(value); }

    /// <summary>The step timer currently represented by <see cref="Analyzer"/>.</summary>
    public SetupAnalyzer? Analyzer { get; init; }

    /// <summary>When <see cref="Analyzer"/> began; the panel keeps advancing it across events.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Transforms <see cref="Analyzer"/> into customer-safe step text for the panel.</summary>
    [JsonIgnore]
    public SetupProgress? Progress { get; init; }

    /// <summary>The unchanged local contract facts behind <see cref="DigestText"/>.</summary>
    [JsonIgnore]
    public HistoryDigestFacts? DigestFacts { get; init; }

    /// <summary>The reviewed provider basis it was checked against; unset for standard HistoryDigest.</summary>
    [JsonIgnore]
    public ImmutableArray<string> DigestSentTo { get; init => field = RunCollections.OrEmpty(value); } = ImmutableArray<string>.Empty;

    /// <summary>The editable linked service's already-authorized digest line, when the wording is changeable.</summary>
    [JsonIgnore]
    public string? DigestLineId { get; init; }

    /// <summary>The step a running turn is on; cleared when the turn ends.</summary>
    public string? Current { get; init; }

    /// <summary>The last line shown when a step failed.</summary>
    public string? Message { get; init; }

    /// <summary>Whether the running step can still be stopped.</summary>
    public bool CanCancel { get; init; }

    /// <summary>Whether the failed step can be tried again.</summary>
    public bool CanRetry { get; init; }

    /// <summary>
    /// Why saving right now would be refused, as one value - the single place the panel's
    /// Save control and a bare Enter's no-op learn the same answer. Saving again comes open the
    /// moment Zensavex has edited the proposal the user then accepts; until then the control stays
    /// closed, because saving the unedited draft a second time would write the same workflow
    /// anew - a fresh id, so every AgentCall naming it by id would break.
    /// </summary>
    [JsonIgnore]
    public SetupSaveBlock SaveBlocked
    {
        // The order of these checks sets the priority of the result: Saved, NoProposal, Busy,
        // LocalElement, OpenQuestion, ChangedOnDisk. Each call returns only the first block that
        // applies, and SaveBlockReason explains just that one.
        get
        {
            // Saved comes first so that a saved workflow stays closed to Save whatever else is
            // open. This includes a later question or an unconfirmed element, because the checks
            // below are never reached once the phase is Saved.
            if (Phase == SetupPhase.Saved)
            {
                return SetupSaveBlock.Saved;
            }
            // A missing proposal is checked before Busy. While the first draft is still being
            // written, the panel therefore reports NoProposal, not Busy.
            if (Proposal is not { } proposal)
            {
                return SetupSaveBlock.NoProposal;
            }
            // On the server the model's turn checks the draft, so its Save waits for that too -
            // a bare workflow_setup_save would otherwise hand an unchecked draft to the account.
            if (IsBusy || Phase is SetupPhase.Analyzing or SetupPhase.Refining)
            {
                // Busy is checked ahead of the element and question checks. A draft that is still
                // being analyzed or refined reports Busy even when it also has unconfirmed
                // elements or an open question.
                return SetupSaveBlock.Busy;
            }
            // A think-of element stays out of the file until it is confirmed or changed in its own
            // window - prose the user might correct away must not be saved as it stood.
            if (proposal.Elements.Any(e => !e.Confirmed) || Question is { Source: "element" })
            {
                // Any one unconfirmed element blocks the save. So does a question whose Source is
                // exactly "element". A draft with no elements passes this check.
                return SetupSaveBlock.LocalElement;
            }
            // One discovery question at a time: with the human's paragraph unanswered the card holds
            // still, so Save can neither accept a silent guess about one missing fact nor overlay that
            // answer's proposal onto the card behind it.
            if (Question is not null || !DiscoveryReady)
            {
                // Any open question blocks the save here, including one that is not about an
                // element. An unready discovery is reported as the same OpenQuestion block, so the
                // user sees one message for both cases. When Discovery is null, DiscoveryReady is
                // true and only Question matters.
                return SetupSaveBlock.OpenQuestion;
            }
            // Every earlier check has passed here, so CanSaveAsCopy is the only thing left to
            // decide between ChangedOnDisk and None. ChangedOnDisk is still a block value, which
            // means CanSave is false whenever CanSaveAsCopy is true, even with a finished draft.
            // Only CanSaveCopy lets that draft out, and only as a copy.
            return CanSaveAsCopy ? SetupSaveBlock.ChangedOnDisk : SetupSaveBlock.None;
        }
    }

    /// <summary>
    /// CanSave is true only for SetupSaveBlock.None. A snapshot flagged CanSaveAsCopy can therefore
    /// never report CanSave, even when nothing else blocks it.
    /// </summary>
    [JsonIgnore]
    public bool CanSave => SaveBlocked == SetupSaveBlock.None;

    /// <summary>
    /// Saving now goes out as a copy: nothing is being edited and a workflow is still free -
    /// the "A workflow with that id already exists" security row says the id-only MCP call
    /// cannot overwrite, so the copy gets a fresh id - or the file is open in Zensavex and
    /// changed on disk meanwhile (its in-place overwrite would throw too). The panel words
    /// the control "Save a copy", and only this ChangedOnDisk case says why: an opened file
    /// is overwritten in place, with one explicit copy button when another is on disk.
    /// </summary>
    [JsonIgnore]
    public bool CanSaveCopy => CanSaveAsCopy && SaveBlocked == SetupSaveBlock.ChangedOnDisk;

    /// <summary>The banner sentence that explains <paramref name="block"/> to the user.</summary>
    public static string? SaveBlockReason(SetupSaveBlock block) => block switch
    {
        SetupSaveBlock.None => null,
        SetupSaveBlock.NoProposal => "There is no draft to save yet.",
        SetupSaveBlock.Saved => "This workflow is saved already.",
        SetupSaveBlock.Busy => "Zensavex is still working on the draft.",
        SetupSaveBlock.LocalElement => "Confirm or replace the local element first.",
        SetupSaveBlock.OpenQuestion => "Answer the open question first.",
        SetupSaveBlock.ChangedOnDisk => "The workflow's file changed on disk: save your version as a copy.",
        _ => "The draft can't be saved now.",
    };

    /// <summary>
    /// The deconstructor mirrors the constructor's sixteen parameters in the same order. Properties
    /// set only by init, such as Discovery, PendingPreviewHash, Analyzer and the Digest fields, are
    /// not part of it. Deconstructing a snapshot and building a new one from the parts drops those
    /// properties.
    /// </summary>
    public void Deconstruct(
        out SetupPhase Phase, out SetupMode Mode, out ImmutableArray<SetupMessage> Messages,
        out SetupQuestion? Question, out SetupProposal? Proposal, out SetupConnectionHelp? Connection,
        out SetupFailure? Failure, out string? SavedId, out string? Engine, out string? DigestText,
        out bool IsBusy, out string? BusyText, out string? EditingId, out bool CanSaveAsCopy,
        out ImmutableArray<SetupStatusCheck> Verified, out string Language)
    {
        // Messages and Verified are handed out as already normalized by OrEmpty. A round trip
        // through this method and the constructor keeps them non-default.
        Phase = this.Phase;
        Mode = this.Mode;
        Messages = this.Messages;
        Question = this.Question;
        Proposal = this.Proposal;
        Connection = this.Connection;
        Failure = this.Failure;
        SavedId = this.SavedId;
        Engine = this.Engine;
        DigestText = this.DigestText;
        IsBusy = this.IsBusy;
        BusyText = this.BusyText;
        EditingId = this.EditingId;
        CanSaveAsCopy = this.CanSaveAsCopy;
        Verified = this.Verified;
        Language = this.Language;
    }
}

using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// The Zensavex-side model of a pull request you authored somewhere (Inbox v1 is
/// authored-on-a-Zensavex-tracked-repository PRs only) — persisted, unlike the
/// <c>Zensavex.Integrations.Dtos.PrDto</c> snapshot it's modelled from, so identity,
/// first-seen time, and comment history survive a dashboard refresh.
/// </summary>
public class PullRequest
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The Zensavex-tracked <see cref="Repository"/> this PR was authored on. Nullable at
    /// the type level because persistence strips required navigations
    /// (<see cref="Repository"/>, <see cref="IntegrationAccount"/>) for save-time
    /// invariant checking only and always populates them again on any real load —
    /// this type is never meant to be observed with a null parent.
    /// </summary>
    public Guid RepositoryId { get; init; }

    /// <summary>
    /// The integration account this PR was surfaced under, i.e. which account's
    /// identity <see cref="AuthorExternalId"/>/<see cref="AuthorIsMe"/> were
    /// resolved against. Same load-populated navigation note as
    /// <see cref="RepositoryId"/>.
    /// </summary>
    public Guid IntegrationAccountId { get; init; }

    public ProviderKind Provider { get; init; }

    /// <summary>Provider-stable PR identifier (GitHub number/id, Azure DevOps pull-request id), per provider.</summary>
    public string ExternalId { get; init; } = string.Empty;

    private string _externalUrl = string.Empty;

    public string ExternalUrl
    {
        get => _externalUrl;
        init => _externalUrl = value;
    }

    private string _title = string.Empty;

    public string Title
    {
        get => _title;
        init => _title = value;
    }

    /// <summary>
    /// Unlike the other string fields this has no default, so it stays null until Body is set or a
    /// snapshot is applied.
    /// </summary>
    private string _body;

    public string Body
    {
        get => _body;
        init => _body = value;
    }

    /// <summary>
    /// The provider's own user id for the PR author at the time this row was last
    /// synced — kept even though <see cref="AuthorIsMe"/> already answers the one
    /// question the UI needs: it's the stable key a later "who else needs to react
    /// to this" feature (e.g. mention/reviewer routing) would actually reference,
    /// and costs nothing to store while we have it.
    /// </summary>
    private string _authorExternalId = string.Empty;

    public string AuthorExternalId
    {
        get => _authorExternalId;
        init => _authorExternalId = value;
    }

    private bool _authorIsMe;

    /// <summary>
    /// Denormalized from provider data at sync time (the same "match the provider's
    /// acting account against Zensavex's own identity for that provider account" rule
    /// <see cref="PullRequestComment.AuthorIsMe"/> already uses) so list/filter
    /// queries don't need to re-run identity matching per row.
    /// </summary>
    public bool AuthorIsMe
    {
        get => _authorIsMe;
        init => _authorIsMe = value;
    }

    private bool _reviewerIsMe;

    /// <summary>
    /// Denormalized from provider data at sync time (the same "is the reviewer
    /// set populated in the provider's own response" rule
    /// <see cref="PrDto.ReviewersKnown"/> already uses to protect its neighbours
    /// from a provider that omits that data). When the provider doesn't report
    /// reviewers at all, this stays false rather than being guessed at — see
    /// <see cref="ApplyProviderSnapshot"/>'s <c>reviewersKnown</c> handling.
    /// </summary>
    public bool ReviewerIsMe
    {
        get => _reviewerIsMe;
        init => _reviewerIsMe = value;
    }

    private string _sourceBranch = string.Empty;

    public string SourceBranch
    {
        get => _sourceBranch;
        init => _sourceBranch = value;
    }

    private string _targetBranch = string.Empty;

    public string TargetBranch
    {
        get => _targetBranch;
        init => _targetBranch = value;
    }

    private Sha _sourceSha;

    public Sha SourceSha
    {
        get => _sourceSha;
        init => _sourceSha = value;
    }

    private PullRequestState _state = PullRequestState.Open;

    public PullRequestState State
    {
        get => _state;
        init => _state = value;
    }

    /// <summary>
    /// The provider's per-resource change-version marker (e.g. an HTTP ETag)
    /// from the last sync, reserved for the ADO/Gitea ETag-cache work shared
    /// with <c>Branch.Remote*</c> (see WIP inbox plan's "ETag-cache"
    /// architecture item) — nothing reads or gates on this yet. Deliberately
    /// NOT folded into <see cref="ApplyProviderSnapshot"/>'s materiality
    /// decision, for the same reason <see cref="Branch"/>'s `RemoteEtag*`
    /// columns never do either: a change-version marker's content legitimately
    /// differs between syncs without the thing it's a marker *for* necessarily
    /// having changed, so folding it in would turn every sync into a "change".
    /// </summary>
    public string? Etag { get; init; }

    private DateTime _lastSyncedAt = DateTime.UtcNow;

    public DateTime LastSyncedAt
    {
        get => _lastSyncedAt;
        init => _lastSyncedAt = value;
    }

    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    /// <inheritdoc cref="RepositoryId"/>
    public Repository? Repository { get; set; }

    /// <inheritdoc cref="IntegrationAccountId"/>
    public IntegrationAccount? IntegrationAccount { get; set; }

    private readonly List<PullRequestComment> _comments = [];

    /// <summary>
    /// This PR's reviewer comments/threads, populated only when requested.
    /// </summary>
    public IReadOnlyCollection<PullRequestComment> Comments => _comments;

    /// <summary>
    /// Builds a not-yet-persisted PR from a provider snapshot <paramref name="dto"/>.
    /// Callers assign the returned instance an id and persist it; the repository owns
    /// nothing it didn't construct here.
    /// </summary>
    public static PullRequest FromProviderSnapshot(Guid repositoryId, Guid integrationAccountId, PrDto dto, DateTime nowUtc)
    {
        return new PullRequest
        {
            RepositoryId = repositoryId,
            IntegrationAccountId = integrationAccountId,
            Provider = dto.Provider,
            ExternalId = dto.ExternalId,
            ExternalUrl = dto.ExternalUrl,
            Title = dto.Title,
            Body = dto.Body,
            AuthorExternalId = dto.AuthorExternalId,
            AuthorIsMe = dto.AuthorIsMe,
            ReviewerIsMe = dto.ReviewersKnown && dto.ReviewerIsMe,
            SourceBranch = dto.SourceBranch,
            TargetBranch = dto.TargetBranch,
            SourceSha = new Sha(dto.SourceSha),
            State = dto.State,
            LastSyncedAt = nowUtc,
            FirstSeenAt = nowUtc,
        };
    }

    /// <summary>
    /// Builds a not-yet-persisted PR that Zensavex itself just opened via
    /// <c>OpenReviewTaskAsync</c>, rather than one discovered by sync.
    /// Deliberately does NOT go through <see cref="FromProviderSnapshot"/>: that
    /// factory is polluted with sync-time concerns this path has no data for
    /// (<c>ReviewersKnown</c>/<c>ReviewerIsMe</c> false defaults, a
    /// <c>RemoteEvent</c>-sourced <c>PrDto</c>), and routing it through there would
    /// force callers to fabricate a throwaway DTO — or let a separate ETag/remote
    /// lookup build one — rather than just recording the data this path actually
    /// has: "my head SHA didn't even exist before this moment (same on-demand
    /// approach <c>ReviewActionsService</c> already takes) and authorship is true
    /// by construction".
    /// </summary>
    public static PullRequest ForLocallyCreatedPr(
        Guid repositoryId,
        Guid integrationAccountId,
        ProviderKind provider,
        CreatePrRequest request,
        PrWriteResult result,
        DateTime nowUtc)
    {
        // No SourceSha, AuthorExternalId or ReviewerIsMe is set here, so they stay at their
        // defaults until a later sync fills them.
        return new PullRequest
        {
            RepositoryId = repositoryId,
            IntegrationAccountId = integrationAccountId,
            Provider = provider,
            ExternalId = result.ExternalId,
            ExternalUrl = result.ExternalUrl,
            Title = request.Title,
            Body = request.Body,
            SourceBranch = request.SourceBranch,
            TargetBranch = request.TargetBranch,
            State = request.Draft ? PullRequestState.Draft : PullRequestState.Open,
            // Created by us, so this is us — there's no "never looked at it"
            // unknown case here the way there is for a sync-discovered PR.
            AuthorIsMe = true,
            LastSyncedAt = nowUtc,
            FirstSeenAt = nowUtc,
        };
    }

    /// <summary>
    /// Replaces this PR's stored state with the provider's latest snapshot than
    /// whatever it was last synced as — <c>materiallyChanged</c> in the result
    /// tells a caller whether anything user-visible actually differed (title,
    /// branches, state, author, reviewer status), versus just <see cref="LastSyncedAt"/>/
    /// <see cref="Etag"/> ticking forward, which is routine and shouldn't be
    /// surfaced as a change. <c>reviewersKnown</c> on the incoming DTO decides
    /// whether <see cref="ReviewerIsMe"/> is updated or left untouched — see that
    /// property's note — and a reviewer-status flip counts as material on its own.
    /// </summary>
    public bool ApplyProviderSnapshot(PrDto dto, DateTime nowUtc)
    {
        // When reviewers are unknown the stored value is kept, so that field cannot count as a
        // change.
        var newReviewerIsMe = dto.ReviewersKnown ? dto.ReviewerIsMe : _reviewerIsMe;

        // Compared before any field is overwritten; moving the assignments above this would always
        // yield false. Etag and LastSyncedAt are left out on purpose.
        var materiallyChanged =
            _title != dto.Title ||
            _body != dto.Body ||
            _sourceBranch != dto.SourceBranch ||
            _targetBranch != dto.TargetBranch ||
            (string)_sourceSha != dto.SourceSha ||
            _state != dto.State ||
            _authorExternalId != dto.AuthorExternalId ||
            _authorIsMe != dto.AuthorIsMe ||
            _reviewerIsMe != newReviewerIsMe ||
            _externalUrl != dto.ExternalUrl;

        _title = dto.Title;
        _body = dto.Body;
        _sourceBranch = dto.SourceBranch;
        _targetBranch = dto.TargetBranch;
        _sourceSha = new Sha(dto.SourceSha);
        _state = dto.State;
        _authorExternalId = dto.AuthorExternalId;
        _authorIsMe = dto.AuthorIsMe;
        _reviewerIsMe = newReviewerIsMe;
        _externalUrl = dto.ExternalUrl;
        // Moves forward on every call, whether or not anything changed.
        _lastSyncedAt = nowUtc;

        return materiallyChanged;
    }

    /// <summary>
    /// Folds a just-created-via-Zensavex PR's result back into this row, for the
    /// reconcile-back half of <c>PrActionService.OpenReviewTaskAsync</c>: the
    /// provider's external URL and the request's title/branches replace the
    /// values <see cref="ForLocallyCreatedPr"/> recorded locally. Deliberately
    /// does NOT touch <see cref="State"/> — Draft/Open was decided by exactly
    /// which provider endpoint the PR was created through, so the local guess is
    /// a request echo, not a provider observation to reconcile against.
    /// </summary>
    public void ApplyLocalCreateResult(CreatePrRequest request, PrWriteResult result, DateTime nowUtc)
    {
        // ExternalId and Body are not touched here, only the URL, title and branches.
        _externalUrl = result.ExternalUrl;
        _title = request.Title;
        _sourceBranch = request.SourceBranch;
        _targetBranch = request.TargetBranch;
        _lastSyncedAt = nowUtc;
    }

    /// <summary>
    /// Records a reviewer comment/thread for this PR. This entity owns the
    /// <c>PullRequestComment</c> aggregate, mirroring how <c>Repository</c> owns
    /// its <c>Worktree</c>/<c>Branch</c> children rather than handing children
    /// out to be saved independently. Not idempotent on its own: a repeated sync
    /// of the same thread should go through <see cref="PullRequestComment.ApplyProviderSnapshot"/>
    /// on an already-persisted row — callers (repository implementation) are
    /// responsible for not calling this twice for the same <c>ExternalId</c>.
    /// </summary>
    public PullRequestComment RecordComment(PrCommentDto dto, DateTime nowUtc)
    {
        // Built with this PR's Id, so the PR needs its id assigned before comments are recorded or
        // the comment carries an empty parent id.
        var comment = PullRequestComment.FromProviderSnapshot(Id, dto, nowUtc);
        // No check for an existing ExternalId; calling twice for one comment adds two entries.
        _comments.Add(comment);
        return comment;
    }

    /// <summary>
    /// Fell off the provider's open-PR set without a more specific landing
    /// (merged/declined) being confirmable this sync — the direct counterpart of
    /// <c>Branch.CloseRemoteBranchAsStale</c>, for the same "closed, state
    /// unknown" case. Called by callers only when no merged/declined source
    /// advanced past <see cref="LastSyncedAt"/> in the same sync pass (see
    /// <c>PrReconcileService</c>): the ref-advance-applied-this-cycle detection
    /// there has no PR equivalent — a provider's PR-list endpoint won't
    /// synthesize a "merged" row for a PR that simply disappeared from its open
    /// set, unlike git's packed-refs <c>deleted</c> entries — so an explicit
    /// merged/declined probe is the only real signal a PR landed rather than
    /// being abandoned, and this fallback only fires when that probe comes back
    /// silent.
    /// </summary>
    public void CloseAsStale(DateTime nowUtc)
    {
        // Overwrites any prior state, including Merged, so callers must only use this when no
        // merged/declined signal was seen.
        _state = PullRequestState.Closed;
        _lastSyncedAt = nowUtc;
    }

    /// <summary>
    /// Stamps a definitive remote state (merged/declined/closed) and freshens
    /// <see cref="LastSyncedAt"/> — bumps it even when the state itself doesn't
    /// change (the same row already known to be merged; still a sync event and
    /// that stays true). MUST only be called with a state a provider explicitly
    /// reported, never an assumption about what might be true — see
    /// <c>PullRequestReconcileService</c>'s note on why a PR-list endpoint is
    /// never trusted to mean "merged" for a PR that merely disappeared from
    /// its own list.
    /// </summary>
    public void RecordRemoteStateChange(PullRequestState state, DateTime nowUtc)
    {
        // Applied even when the state is unchanged, so LastSyncedAt always advances.
        _state = state;
        _lastSyncedAt = nowUtc;
    }
}

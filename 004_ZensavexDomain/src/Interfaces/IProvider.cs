using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Every call takes the token and optional baseUrl explicitly, so an adapter holds no session state
/// between calls.
/// </summary>
public interface IProvider
{
    /// <summary>Kind of provider this implementation handles.</summary>
    ProviderKind Kind { get; }

    /// <summary>
    /// Resolve the authenticated user for <paramref name="token"/> within the optional provider <paramref name="baseUrl"/> (host root for GitHub/GitLab / self-hosted; organization URL for Azure DevOps/Jira).
    /// </summary>
    Task<ProviderUser> VerifyAsync(string token, string? baseUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stream open PRs/MRs for <paramref name="remoteUrl"/> that the user should know about: their own ('Mine'), those needing their review ('Reviewing'), or (defensive) both.
    /// </summary>
    IAsyncEnumerable<PrDto> ListOpenPrsAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        FeedStatus feedStatus,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The pull request whose SOURCE is <paramref name="branchName"/> on <paramref name="remoteUrl"/>, open first with merged/closed kept as polling facts (ADR-0139): callers must check <see cref="PrDto.State"/> before transporting a surface from it. Null when the branch has no pull request.
    /// </summary>
    Task<PrDto?> GetPrForBranchAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        string branchName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A single PR/MR by its provider id — the lookup when the feed's window is empty, running the same mapping as the list so the date and membership are not adapter-specific. Null for a PR in another repository (shares /threads/{id}) — callers degrade to the provider's remembered URL. Throws <see cref="ProviderAuthException"/> for a PR that exists but the token cannot read (e.g. a stale org-scoped token the user could fix).
    /// </summary>
    Task<PrDto?> GetPrByIdAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        string prExternalId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ADR-0104 Job D: a merged PR's merge commit and merger (UNREPORTED, not absent, on an adapter reporting neither - ADR-0138). Null when the PR is not visibly merged; throws like <see cref="GetPrByIdAsync"/> for a PR the token cannot read.
    /// </summary>
    Task<PrTerminalActor?> GetPrTerminalActorAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        string prExternalId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stream the comments on a PR/MR as one uniform shape (review verdicts on the PR's head commit are counted as review comments regardless of provider). Folding across repeated syncs relies on stable ids and deterministic thread anchors (api/STRATEGY.md § 16).
    /// </summary>
    IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        string prExternalId,
        CancellationToken cancellationToken = default);

    /// <summary>Stream open work items assigned to the current user, shaped for the board's `IssueDto` DTO, including the 1.9.0 provider and opaque link id.</summary>
    IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        FeedStatus feedStatus,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Options plus the single current status, in explicit preference order and position order successively, never a union of every project (STRATEGY.md § 21-0).
    /// A project that never answered its option fetch still contributes its statuses with empty options - a caller needs those to place a card in its column. Every integration forms this shape its own way; GitHub's single ProjectV2 single-select field is one (ADR-0103; and of those there are two, because the regular <c>user(login:)</c> and organization project namespaces do not answer each other's node ids, while the user namespace only answers for the authenticated account - BATON.md §4).
    /// </summary>
    Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(
        string token,
        string? baseUrl,
        IssueRef issue,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A worker's move arrives here already resolved to one of this method's own options - the loop matches an agent's move against those by key/name, exactly, and then hands back the whole option. There is no rule turning a release into a loss; the return trip resolves the non-forward end (ADR-0103).
    /// </summary>
    Task SetIssueStatusAsync(
        string token,
        string? baseUrl,
        IssueRef issue,
        IssueStatusOption option,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Review-requested OPEN PRs for the current user, the source of the inbox's 'ReviewRequested' reason (ADR-0137) — one listing per window so 'updatedAt' is this inbox's read marker, every item shaped for <see cref="PrDto"/>.
    ///</summary>
    IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        FeedStatus feedStatus,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// OPEN PRs authored by <paramref name="me"/> — the inbox's 'Mine' reason, fed across EVERY repository by ADR-0137 rather than pushed down by repo.
    ///</summary>
    IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        FeedStatus feedStatus,
        CancellationToken cancellationToken = default);

    /// <summary>OPEN PRs that @mention <paramref name="me"/> — the inbox's 'Mentioned' reason (PrMenuContract.md). Best-effort search, no cron-deadline parity guarantee with review-requested.</summary>
    IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        FeedStatus feedStatus,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ADR-0137's per-PR transitions: the LATEST review per reviewer (a provider's history shows a dismissed approval beside the live request-changes beside the approved, and the inbox must read the aggregate, not a bundled history).
    ///</summary>
    IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(
        string token,
        string? baseUrl,
        ProviderUser me,
        string remoteUrl,
        string prExternalId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether <paramref name="remoteUrl"/> is reachable without credentials (ADR-0132).
    /// <see cref="RepositoryVisibility.Unknown"/> for every PR/MR provider this build has any data path for, and for every request that cannot be made without guessing (no data path, no API base, a non-HTTPS remote).
    /// </summary>
    Task<RepositoryVisibility> GetRepositoryVisibilityAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The one gated write PR create ever reaches: no force, no delete, and only after the preview the user
    /// just read for this exact target (api/STRATEGY.md § 17).
    /// </summary>
    Task<PrWriteResult> CreatePullRequestAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        CreatePrRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A PR/MR's status checks on its head commit as comparable <see cref="PrCheck"/> values (api/STRATEGY.md § 15).
    /// Worst-wins folding is NOT here: adapters record each check's own state and
    /// view models sort them against <see cref="PrCheckState"/>.
    /// A provider with no check concept answers <see cref="PrCheck.None"/> — never a guess,
    /// because an unknown check result is never success. Check runs as their own
    /// program (Jira's automation semantics) are NOT part of this method.
    /// </summary>
    Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        string prExternalId,
        string? headSha,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Merge one PR/MR (REQUIREMENTS.md § 7.3b). <paramref name="strategy"/> is honored by adapters that expose the choice and ignored where the provider decides it alone, and the source-branch deletion rides along in the same call where the provider offers it in the call. Failures surface as typed exceptions (<see cref="PrMergeStatusException"/> for the gateable refusals, <see cref="ProviderPermissionException"/> for authorization) rather than provider payloads.
    /// </summary>
    Task MergePullRequestAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        string prExternalId,
        PrMergeStrategy strategy,
        bool deleteSourceBranch,
        CancellationToken cancellationToken = default);

    /// <summary>Mark the PR/MR work-in-progress or ready for review.</summary>
    Task SetPullRequestDraftAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        string prExternalId,
        bool isDraft,
        CancellationToken cancellationToken = default);

    /// <summary>Reopen a closed PR/MR, or - when <paramref name="open"/> is false - close one that is still open. Close only ever arrives here closed-only (§ 2.1): a merged PR already is the closed end and no adapter targets it. Every adapter reaches its host's close action and refuses with <see cref="PrStateTransitionException"/> when the PR has already merged in the meantime.</summary>
    Task SetPullRequestStateAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        string prExternalId,
        bool open,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Submit one review verdict from the user. Body required for close, request-changes, and an escalating change (the ADR-0063 seam's verdict machine preserves both as text, ADR-0029).
    /// </summary>
    Task SubmitReviewAsync(
        string token,
        string? baseUrl,
        string remoteUrl,
        string prExternalId,
        ReviewSubmission review,
        CancellationToken cancellationToken = default);
}

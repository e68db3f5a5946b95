namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// Which repository a Webhook trigger's signed payloads land at as a new draft pull request (see
/// spec 02-3). Carries the repository's id plus what the editor displays:
/// <see cref="Repository"/> ("owner/name"), <see cref="PushUrl"/> (where Git pushes), and
/// <see cref="ProviderAccountId"/>/<see cref="ProviderAccountName"/>.
/// <see cref="Problem"/> says why a target cannot display or be used.
/// <see cref="CanPin"/> is what turns this into the trigger's actual pin.
/// </summary>
/// <param name="RepositoryId">The repository's stable id.</param>
/// <param name="Repository">The repository's catalog name ("owner/name"), for display.</param>
/// <param name="PushUrl">Where Git actually pushes.</param>
/// <param name="BaseBranch">The explicit branch the pull request targets — see spec 02-3.</param>
/// <param name="ProviderAccountId">The provider account able to push to the repository, or null.</param>
/// <param name="ProviderAccountName">That account's display name, for display; null alongside
/// <see cref="ProviderAccountId"/>.</param>
/// <param name="ProviderRepository">The "owner/name" the hosting provider calls the repository — its
/// own name can differ from this catalog's; null when it is not known.</param>
/// <param name="Problem">
/// A reason <see cref="RepositoryId"/> does not identify a repository that can actually push,
/// or null when there is none.
/// </param>
public sealed record WebhookPushTarget(
    System.Guid RepositoryId,
    string? Repository,
    string? PushUrl,
    string? BaseBranch,
    System.Guid? ProviderAccountId,
    string? ProviderAccountName,
    string? ProviderRepository,
    string? Problem)
{
    /// <summary>
    /// True when this is a usable pin for the trigger — the live repository, its actual Git push
    /// URL, and its branch are all known, and a provider account able to push to it exists and
    /// establishes its "owner/name".
    /// </summary>
    public bool CanPin => Problem == null
        && PushUrl != null
        && BaseBranch != null
        && ProviderAccountId.HasValue
        && ProviderRepository != null;
}

namespace Zensavex.Application.Dto;

/// <summary>
/// Resolution of the repository a bird-PR Review action should open.
/// Set on
/// <see cref="Zensavex.Domain.ZensavexEnvironment.CurrentGitHubRepository"/>
/// by the app-layer command before the existing NewFlowWindow trigger
/// flow runs.
/// </summary>
/// <param name="RepositoryId">
/// DB id of the matched local repository, or <see langword="null"/>
/// when no match was found.
/// </param>
/// <param name="RepositoryName">
/// Display name of the matched repository, or <see langword="null"/>
/// when no match was found.
/// </param>
/// <param name="CheckoutSupported">
/// <see langword="true"/> when a local repository match exists.
/// <see langword="false"/> when the user has no matching local repo
/// yet; the Inbox window disables the Review button with tooltip
/// text pointing the user at
/// <c>/repos init</c> / <c>/repos add</c>.
/// </param>
/// <param name="ExistingWorkspacePath">
/// Populated when the matched repo already has an open workspace
/// whose <see cref="Zensavex.Domain.Workspace.Repository.WebUrl"/> equals
/// the inbox repo's URL. The Inbox routes Review straight to that
/// workspace's PR Review Summary rather than spawning a new Investigate
/// flow. The tab survives the Inbox close because workspaces are
/// persisted. <see langword="null"/> when no matching workspace is
/// open; the trigger flow then creates a fresh one.
/// </param>
public sealed record InboxPrLaunchTarget(
    Guid? RepositoryId,
    string? RepositoryName,
    bool CheckoutSupported,
    string? ExistingWorkspacePath);

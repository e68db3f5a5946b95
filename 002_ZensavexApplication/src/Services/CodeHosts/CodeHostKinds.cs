using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Helpers for the code-host <see cref="ProviderKind"/> values (GitHub / GitLab / Gitea) -- which kinds
/// count as code hosts and how each is named in the UI.
/// </summary>
/// <remarks>
/// Issue trackers (Jira, YouTrack, Roundup) are deliberately excluded; they are not code hosts and the
/// bootstrap flow only discovers repositories on the code-host side.
/// </remarks>
public static class CodeHostKinds
{
    /// <summary>
    /// The code-host kinds, in the order the bootstrap flow offers them: GitHub, GitLab, Gitea.
    /// See <see cref="IntegrationKinds.For"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ProviderKind> All { get; } = [ProviderKind.GitHub, ProviderKind.GitLab];

    /// <summary>
    /// Whether <paramref name="kind"/> is one of GitHub, GitLab, or Gitea.
    /// </summary>
    /// <returns><see langword="true"/> for the three code-host kinds; <see langword="false"/> otherwise.</returns>
    public static bool IsCodeHost(ProviderKind kind) => kind is ProviderKind.GitHub or ProviderKind.GitLab;

    /// <summary>
    /// The user-facing name for <paramref name="kind"/> -- the same per-kind account label the code host's
    /// refresh populates (see <see cref="IntegrationAccountNames.Of"/>).
    /// </summary>
    public static string NameOf(ProviderKind kind) => IntegrationAccountNames.Of(kind);
}

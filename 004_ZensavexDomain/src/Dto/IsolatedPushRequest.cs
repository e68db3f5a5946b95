namespace Zensavex.Domain.Dto;

/// <summary>
/// One commit pushed to one branch ref of a pinned URL, through a throwaway bare repository made
/// under ScratchDir that borrows the objects of the repository at ResolvedGitPath.
/// </summary>
/// <param name="ResolvedGitPath">The local repository that holds the commit.</param>
/// <param name="Sha">The full lower-case commit id.</param>
/// <param name="RemoteUrl">The URL pushed to; no remote of the repository is used.</param>
/// <param name="RefSpec">The branch ref written on the remote (<c>refs/heads/…</c>).</param>
/// <param name="ScratchDir">An existing folder the throwaway repository is made in.</param>
public sealed record IsolatedPushRequest(
    string ResolvedGitPath,
    string Sha,
    string RemoteUrl,
    string RefSpec,
    string ScratchDir);

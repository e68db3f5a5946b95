using Zensavex.Application.Dto;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What a prompt is about, at the grain the rest of Zensavex uses for a workspace: one repository checkout.
/// </summary>
/// <param name="Key">
/// The stable key — the repository's normalized clone URL when it has one, the normalized path otherwise. <b>Never the directory name</b>: a name alone merges
/// different repositories that happen to share it.
/// </param>
/// <param name="Name">The registered label when there is one — what the user calls the project — else the last path segment.</param>
/// <param name="Group">The group it is filed under, when it is registered.</param>
/// <param name="Scope">
/// <b>What the request was made <i>of</i></b> — never what the session's working directory happened to be.
/// </param>
public sealed record ProjectIdentity(string Key, string Name, string? Group, HistoryProjectScope Scope)
{
    /// <summary>True for a scope that names one repository rather than a folder of several — what the default ranking is allowed to weigh.</summary>
    public bool IsProject => Scope is HistoryProjectScope.Registered or HistoryProjectScope.GitProject or HistoryProjectScope.TurnProject;
}

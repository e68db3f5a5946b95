using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// An independent project location, named by a source whose clock is meaningful on its own.
/// </summary>
public sealed record DiscoveredProject(
    string Path,
    string Name,
    DateTimeOffset? LastUsedAt,
    IReadOnlySet<ProjectHistoryKind> Sources,
    Guid? AddedRepositoryId,
    Guid? AddedFolderId);

/// <summary>
/// What discovery found, and what it could not settle. A timeout is reported rather than read as
/// an empty answer — "assistant history had nothing" and "assistant history could not be read"
/// are different outcomes.
/// </summary>
public sealed record ProjectDiscoveryResult(
    IReadOnlyList<DiscoveredProject> Projects,
    bool TimedOut,
    IReadOnlySet<ProjectHistoryKind> StillReading)
{
    /// <summary>
    /// Not timed out, with nothing still being read, so it means a finished run that found nothing
    /// rather than an unanswered one.
    /// </summary>
    public static ProjectDiscoveryResult Empty { get; } = new([], false, new HashSet<ProjectHistoryKind>());
}

/// <summary>What validating a pick found.</summary>
public sealed record ProjectPickVerdict(
    ProjectPickKind Kind,
    string? PickedPath,
    string? RepositoryPath,
    string? FolderPath,
    Guid? ExistingId,
    FolderRejection? Rejection,
    string? Message);

/// <summary>What a fresh resolution found the listed project had become instead.</summary>
public enum ProjectPickKind
{
    /// <summary>The project is still there.</summary>
    Proved,
    /// <summary>There is nothing to act on.</summary>
    NothingToAct,
    /// <summary>The repository the project belonged to is no longer a directory.</summary>
    RepositoryGone,
    /// <summary>The path is no longer a repository.</summary>
    NoLongerSourceControlled,
    /// <summary>Resolution failed for a reason other than the folder's absence.</summary>
    Failed,
}

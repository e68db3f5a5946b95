using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// Finds the projects the user has worked in before, from the agents' own histories, and checks a
/// picked path before it is added.
/// </summary>
public interface IProjectDiscoveryService
{
    /// <summary>The recent projects, within the discovery deadline.</summary>
    Task<ProjectDiscoveryResult> FindRecentAsync(CancellationToken cancellationToken = default);

    /// <summary>What a picked path is today: a repository, a folder, one already added, or blocked.</summary>
    Task<ProjectPickVerdict> VerifyAsync(string path, CancellationToken cancellationToken = default);
}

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

/// <summary>What validating a pick found.</summary>
public enum ProjectPickKind
{
    /// <summary>A repository root Zensavex does not have yet.</summary>
    GitRepository,
    /// <summary>A repository Zensavex already has (ExistingId is its id).</summary>
    KnownRepository,
    /// <summary>A folder without source control.</summary>
    PlainFolder,
    /// <summary>A folder Zensavex already has (ExistingId is its id).</summary>
    KnownFolder,
    /// <summary>A folder inside a repository.</summary>
    InsideRepository,
    /// <summary>The path cannot be read.</summary>
    Forbidden,
    /// <summary>Nothing is there any more.</summary>
    Absent,
    /// <summary>Zensavex refuses to open the path.</summary>
    Blocked,
}

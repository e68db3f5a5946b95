namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// One agent's own record of the folders it has worked in (its configuration and transcript
/// files). Reading it is read-only and runs nothing.
/// </summary>
public interface IProjectHistorySource
{
    /// <summary>Which agent's history this source reads.</summary>
    ProjectHistoryKind Kind { get; }

    /// <summary>
    /// Reads the history the request points at, handing each sighting to <paramref name="onSighting"/>
    /// as it is found, and stops early when <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    ProjectHistoryReadSummary Read(
        ProjectHistoryReadRequest request,
        Action<ProjectSighting> onSighting,
        CancellationToken cancellationToken);
}

namespace Zensavex.Domain.Enums;

/// <summary>
/// Which holder owned the work when the session closed. Recovery wants a less
/// alarming tone for a hiccup fixing the root's absence than for a manifest
/// that could not be read.
/// </summary>
public enum FolderSessionRecoveryReason
{
    /// <summary>
    /// The values are explicit, so the order and numbers must stay fixed for anything stored
    /// against them.
    /// </summary>
    PreparationFailed = 0,
    PreparationInterrupted = 1,
    ApplyFailed = 2,
    ApplyInterrupted = 3,
    ManifestMissing = 4,
    ManifestUnreadable = 5,
    ManifestProblem = 6,
    MissingProjection = 7,
    ProjectionContentConflict = 8
}

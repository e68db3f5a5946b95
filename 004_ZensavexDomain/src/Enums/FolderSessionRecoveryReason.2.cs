namespace Zensavex.Domain.Enums;

/// <summary>
/// PreparationFailed is zero, so a reason that was never set reads as a preparation failure.
/// </summary>
public enum FolderSessionRecoveryReason
{
    PreparationFailed = 0,
    PreparationInterrupted = 1,
    ApplyFailed = 2,
    ApplyInterrupted = 3,
    ManifestMissing = 4,
    ManifestUnreadable = 5,

    /// <summary>The manifest decoded but is not usable: it records a phase this build does not understand, or it fails validation. Recovery cannot proceed, so the session is marked failed rather than thrown at OpenAsync — a throw from open leaves a session no one can find to discard.</summary>
    ManifestProblem = 6,
}

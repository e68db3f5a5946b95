namespace Zensavex.Domain.Enums;

/// <summary>
/// Why a folder can or cannot be baselined, as one of five truthful states rather than a boolean (ADR-0140, ADR-0148).
/// Every signal is absence-tolerant: a path that vanished between one look and the next reports <see cref="Absent"/>,
/// never throws — the additive track's own rule.
/// </summary>
public enum SnapshotRepoStateKind
{
    /// <summary>The folder does not exist as a directory.</summary>
    Absent = 0,

    /// <summary>The folder exists and is empty — baselining it makes the folder itself the first version.</summary>
    Empty = 1,

    /// <summary>The folder has contents but Zensavex did not make it, and is not otherwise recognisable as a working git folder.</summary>
    NotASnapshot = 2,

    /// <summary>Zensavex's own object store exists but the folder has no first version yet.</summary>
    Initialised = 3,

    /// <summary>Zensavex's own object store exists and a first version has been recorded.</summary>
    Baselined = 4,
}

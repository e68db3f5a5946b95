namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// What a recovery copy is of, and what it was when it was taken: kept beside the copy, so restoring
/// means reading one small JSON file.
/// </summary>
internal sealed record LooseRecoveryObject
{
    /// <summary>The op this copy was taken for.</summary>
    public required int OpId { get; init; }

    /// <summary>Which file of the session's folder this was, in the / paths sessions and plans use.</summary>
    public required string RelativePath { get; init; }

    /// <summary>What the file or link was when Zensavex copied it.</summary>
    public required ManifestFingerprint Fingerprint { get; init; }

    /// <summary>
    /// The identity of what was copied at the moment it was read.
    /// </summary>
    public LooseApplyIdentity? Identity { get; init; }

    /// <summary>
    /// Taken in UTC when the metadata is written, after the copy is verified.
    /// </summary>
    public required DateTime SavedAt { get; init; }
}

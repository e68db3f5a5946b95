namespace Zensavex.Domain.FolderSessions;

public enum LooseConflictReason
{
    None = 0,
    SourceChangedSinceBaseline = 1,
    SourceDeletedSinceBaseline = 2,
    SourceAppearedWithOtherContent = 3,
    SourceTypeChanged = 4,
    SourceIsDirectory = 5,
    BothNamesExist = 6,
    LinkEscapesSourceRoot = 7,
    LinksUnsupportedOnThisPlatform = 8,

    /// <summary>
    /// A snapshot file type with no acting defined — character and block
    /// devices from a filesystem capture. The reader reports them unsupported
    /// and the engine refuses them wherever it meets one.
    /// </summary>
    UnsupportedObject = 9,

    /// <summary>An inspected parent on the write path is a link, not a directory.</summary>
    ParentIsLink = 10,

    /// <summary>A name on the walk exists as something that is not a directory.</summary>
    ParentNotDirectory = 11,

    /// <summary>
    /// A real directory the probe refused to write into — read-only media, a
    /// limited account, a full disk. What the engine's writability approval
    /// reduces to, stated from the log.
    /// </summary>
    NotWritable = 12,

    /// <summary>The destination is a read-only file.</summary>
    ReadOnlyFile = 13,

    /// <summary>Reserved marker, not a cross-platform filename rule (ADR 0096).</summary>
    InvalidName = 14,

    /// <summary>The path belongs to the repository branch, never to loose content.</summary>
    OwnedByRepository = 15,

    /// <summary>Matches an exclusion glob.</summary>
    Excluded = 16,

    /// <summary>The session payload changed after the operator reviewed the list.</summary>
    SessionChangedSinceReview = 17,

    /// <summary>Could not be read or inspected at prepare time.</summary>
    Unreadable = 18,

    /// <summary>
    /// Two spellings that collide on case-insensitive storage — a session that
    /// looks distinct and folds to one file on the way onto disk.
    /// </summary>
    NamesShareOneEntry = 19,

    /// <summary>
    /// The session payload could not be trusted for a path-readiness verdict
    /// (invalid hash, duplicate session path). Bytes can still be recoverable
    /// from annex; never treats the prepared session as Ready (ADR 0097).
    /// </summary>
    SessionUnreadable = 20,

    /// <summary>
    /// A directory removal found children under an older manifest
    /// classification (ADR 0097 refusal).
    /// </summary>
    DirectoryNotEmpty = 21
}

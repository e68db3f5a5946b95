namespace Zensavex.Domain.FolderSessions;

public enum LooseConflictReason
{
    /// <summary>
    /// Numbers are stored, not ordered: NamesShareOneEntry is 19 and is declared next to
    /// BothNamesExist, so append new reasons after the highest number, now 21.
    /// </summary>
    None = 0,

    /// <summary>Someone changed the active-source item after the session baseline was recorded.</summary>
    SourceChangedSinceBaseline = 1,

    /// <summary>Someone deleted the active-source item after the session baseline was recorded.</summary>
    SourceDeletedSinceBaseline = 2,

    /// <summary>Something appeared where Zensavex is about to add a file, and it holds content that is not what Zensavex applied — neither what Zensavex is about to write nor what was already there.</summary>
    SourceAppearedWithOtherContent = 3,

    /// <summary>
    /// SourceTypeChanged and SourceIsDirectory cover a source whose object type no longer fits the
    /// recorded change.
    /// </summary>
    SourceTypeChanged = 4,
    SourceIsDirectory = 5,
    BothNamesExist = 6,

    /// <summary>A rename's destination already exists and the sidecar knows it is a different entry than the source — two names, two entries, nothing to reconcile. Deliberately distinct from <see cref="BothNamesExist"/>, which stays the visible reason shared by the other destination-occupied rules.</summary>
    NamesShareOneEntry = 19,

    LinkEscapesSourceRoot = 7,
    LinksUnsupportedOnThisPlatform = 8,
    UnsupportedObject = 9,
    ParentIsLink = 10,
    ParentNotDirectory = 11,
    NotWritable = 12,
    ReadOnlyFile = 13,
    InvalidName = 14,

    /// <summary>
    /// OwnedByRepository, Excluded and SessionChangedSinceReview stop a change for reasons of
    /// ownership or review rather than the file system.
    /// </summary>
    OwnedByRepository = 15,
    Excluded = 16,
    SessionChangedSinceReview = 17,

    /// <summary>The active-source item could not be read, so Zensavex could not honestly compare it with the recorded baseline.</summary>
    Unreadable = 18,

    /// <summary>A manifest or journal was found, but it cannot be used (An unsupported version, a different session than the one being opened, or a structural problem).</summary>
    SessionUnreadable = 20,

    /// <summary>A directory Zensavex would remove was not empty when the move was applied. Recorded rather than widened: removing a different directory to force the issue is exactly the destructive path Track H exists to prevent.</summary>
    DirectoryNotEmpty = 21,
}

/*
 * Two scan issue enums: twenty-one explicitly numbered issue kinds, zero to twenty, and a
 * severity. Blocking is zero, so an unset severity reads as blocking.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderScanIssueKind
{
    CorruptGitEntry = 0, AmbiguousGitEntry = 1, BareRepository = 2, SubmoduleCheckout = 3, UnbornRepository = 4,
    GitReadFailed = 5, ReservedGitName = 6, UnreadableEntry = 7, SpecialFile = 8, OtherVolume = 9,
    LinkEscapesRoot = 10, AbsoluteLink = 11, LinkNotRepresentable = 12, LinkCreationUnavailable = 13,
    CaseCollision = 14, NameNotPortable = 15, ContainsZensavexData = 16, CloudPlaceholder = 17,
    InvalidExclusion = 18, ExclusionHasNoEffect = 19, LargeFolder = 20
}

public enum FolderScanIssueSeverity { Blocking = 0, Warning = 1 }

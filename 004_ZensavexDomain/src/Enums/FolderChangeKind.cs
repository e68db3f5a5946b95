namespace Zensavex.Domain.Enums;

/// <summary>
/// What happened to an entry. Different from ChangeApplyKind, which is what
/// a campaign holder does about it.
/// </summary>
public enum FolderChangeKind
{
    /// <summary>
    /// Add is zero, so a default-valued kind reads as Add.
    /// </summary>
    Add = 0,
    Modify = 1,
    Delete = 2,
    Rename = 3,
    TypeChange = 4,
    Other = 5
}

namespace Zensavex.Domain.Enums;

/// <summary>
/// The numbers are explicit. Writable is zero, so a default reading is Writable, not unknown.
/// </summary>
public enum AnchoredWritability
{
    /// <summary>
    /// The walk proved a real directory, and a throwaway file was created,
    /// written, and deleted inside it — the one reading that is true about a
    /// read-only mount, a limited account, or a full disk.
    /// </summary>
    Writable = 0,

    /// <summary>
    /// The probe got far enough to create its file and the file system refused.
    /// Only end-to-end says NoWrite genuinely: every mode bit can look writable
    /// on a directory the caller still cannot touch.
    /// </summary>
    NotWritable = 1,

    /// <summary>
    /// A name on the walk is gone. A Missing target under an existing,
    /// symlink-free parent is still reported Writable — every check but this one
    /// passed — so callers that gate on it check existence first too.
    /// </summary>
    Missing = 2
}

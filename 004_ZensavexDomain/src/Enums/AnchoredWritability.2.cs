namespace Zensavex.Domain.Enums;

/// <summary>
/// Missing differs from NotWritable: a directory that was absent at check time is not reported as a
/// refused probe.
/// </summary>
public enum AnchoredWritability
{
    /// <summary>The directory exists and was proven writable through the held identity (temp file create+delete worked).</summary>
    Writable = 0,

    /// <summary>The directory exists but the probe was refused.</summary>
    NotWritable = 1,

    /// <summary>The directory did not exist at the moment it was checked.</summary>
    Missing = 2,
}

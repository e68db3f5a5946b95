namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The workflow file as it was when an editing session first read it: its length, its last-write time,
/// and a hash of its bytes. The hash is the one that counts at save time. The time-and, through it, the
/// length-are only the cheap, routine signal; a hash settles the question the cheap one cannot, because
/// a content change that lands within the file system's write-time granularity leaves both times as they
/// were. This fails on only one thing: the same bytes put back once the change has been saved over.
/// </summary>
public sealed record WorkflowFileStamp(long Length, DateTime LastWriteUtc, string Hash)
{
    /// <summary>
    /// Whether the file, probed just now, still shows the size and last-write time recorded when these were read.
    /// The hash is not compared here: computing it means reading the whole file, which is exactly what this
    /// probe is there to avoid on the refresh-on-focus path. The save path does the two together.
    /// </summary>
    public bool Matches(WorkflowFileProbe probe) =>
        probe.Length == Length && probe.LastWriteUtc == LastWriteUtc;
}

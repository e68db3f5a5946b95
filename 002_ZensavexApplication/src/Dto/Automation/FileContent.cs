namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The decoded text of a workflow file together with the stamp taken when its bytes were read and what the decoding noticed about them.
/// </summary>
public sealed record WorkflowFileContent(
    string Text,
    WorkflowFileStamp Stamp,
    bool HadBom = false,
    bool HadInvalidUtf8 = false,
    bool IsTooLarge = false,
    bool IsLink = false)
{
    /// <summary>Whether writing <see cref="Text"/> back would reproduce the bytes that were read.</summary>
    public bool BytesMatchText => !HadBom && !HadInvalidUtf8 && !IsTooLarge;
}

/// <summary>
/// What the filesystem reported about a workflow file at one probe: its length, its last-write time and whether it is a link.
/// </summary>
public readonly record struct WorkflowFileProbe(long Length, DateTime LastWriteUtc, bool IsLink = false);

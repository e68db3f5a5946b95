namespace Zensavex.Application.Services;

/// <summary>
/// Manages on-disk PNG attachments (pasted images) referenced from agent prompts.
/// </summary>
public interface IPromptAttachmentStore
{
    /// <summary>
    /// Saves a PNG read from <paramref name="png"/> to disk and returns its absolute path.
    /// </summary>
    Task<string> SavePngAsync(Stream png, CancellationToken cancellationToken = default);

    /// <summary>
    /// Best-effort deletion of a previously saved attachment.
    /// </summary>
    bool TryDelete(string absolutePath);
}

/*
 * Saves PNG streams asynchronously; TryDelete takes an absolute path and returns a bool.
 */
namespace Zensavex.Application.Services;

public interface IPromptAttachmentStore
{
    Task<string> SavePngAsync(Stream png, CancellationToken cancellationToken = default);
    bool TryDelete(string absolutePath);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Maps launch prompt content behind an opaque launch id.
/// </summary>
public interface ILaunchPromptStore
{
    /// <summary>
    /// Takes content keyed by variant. The Try prefix marks the write as one that can fail; check
    /// the result before use.
    /// </summary>
    LaunchPromptFiles TryWrite(IReadOnlyDictionary<string, string> contentsByVariant);
    /// <summary>
    /// Releases what TryWrite stored under a launch id; false reports that nothing was released.
    /// </summary>
    bool TryRelease(string launchId);
}

namespace Zensavex.Application.Services;

/// <summary>
/// Raised when a path resolves to zero or multiple workspaces / worktrees and the caller did not
/// disambiguate (nested git repos, multi-repo workspaces). egui-tauri-bff.md §3.4.
/// </summary>
public sealed class EntityResolutionException : Exception
{
    /// <summary>
    /// Carries only a message; callers that catch it can read the ambiguity detail from the text
    /// alone.
    /// </summary>
    public EntityResolutionException(string message) : base(message)
    {
    }
}

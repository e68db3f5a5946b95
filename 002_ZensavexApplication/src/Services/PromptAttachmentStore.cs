using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Saves pasted images under the data root and deletes them again (spec 005 / FR-016, FR-017).
/// </summary>
/// <remarks>
/// The file is written BEFORE its path is handed to the prompt — FR-017's ordering rule, because an
/// agent reads the image the moment the run starts and a file that does not exist yet shows up as a
/// failed read, which is exactly the "nothing pasted" outcome. Files go under
/// <c>artifacts/</c> (FR-016), never <c>logs/</c> or <c>db/</c>, so UFR-012's preserve list covers
/// them and data recovery (spec 004) carries them across a mode switch unopened.
/// </remarks>
public sealed class PromptAttachmentStore : IPromptAttachmentStore
{
    /// <summary>The only format the viewer may paste as. The name keeps the extension that lets it
    /// pick a decoder.</summary>
    private const string Extension = ".png";

    /// <summary>
    /// Root is fixed at construction, so a later change to the data root is not seen by this
    /// instance.
    /// </summary>
    public PromptAttachmentStore(IAppPaths paths)
    {
        Root = DirectoryFor(paths);
    }

    /// <summary>The directory paths are resolved against — exposed so a startup pass or the Settings
    /// screen can show where the files live without re-deriving it.</summary>
    public string Root { get; }

    /// <summary>The attachments directory under the artifacts root. Static so <see cref="IAppPaths"/>
    /// stays interface-only.</summary>
    public static string DirectoryFor(IAppPaths paths)
        => Path.Combine(paths.ArtifactsRoot, "attachments");

    /// <summary>A collision-safe file name: sortable second precision plus eight random hex digits.</summary>
    internal static string NewFileName(DateTime utcNow)
        => $"pasted-{utcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}{Extension}";

    public async Task<string> SavePngAsync(
        Stream png,
        CancellationToken cancellationToken = default)
    {
        // Safe to repeat: CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(Root);
        var target = Path.Combine(Root, NewFileName(DateTime.UtcNow));
        // The temp name keeps ".tmp" on the end, so IsOurs never accepts a leftover temp file for
        // deletion.
        var temp = target + ".tmp";
        try
        {
            // FileMode.CreateNew: two pastes in the same instant must not truncate one another's file.
            // FileShare.None + the "before you start" prompt is what keeps an agent off a half-written PNG.
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, useAsync: true))
                await png.CopyToAsync(file, cancellationToken);
            // Move last: the target either does not exist or is complete — never one in between.
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception, not the delete's, reaches
            // the caller.
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
        return target;
    }

    public bool TryDelete(string absolutePath)
    {
        // A path outside the attachments directory is refused before any file is touched.
        if (!IsOurs(absolutePath, out var full))
            return false;
        try
        {
            File.Delete(full);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // A missing directory means the file is gone too, which is the outcome the caller
            // asked for.
            return true; // already gone
        }
        catch (IOException)
        {
            // A locked file (for example one an agent still has open) reports false instead of
            // throwing.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only for a .png directly inside the attachments directory. The prefix check is what stops
    /// a relative path or <c>..</c> from pointing the delete at the whole filesystem.
    /// </summary>
    private bool IsOurs(string absolutePath, out string full)
    {
        full = string.Empty;
        if (string.IsNullOrWhiteSpace(absolutePath))
            return false;
        try
        {
            // Resolves relative segments such as ".." before the directory comparison, so they
            // cannot slip past it.
            full = Path.GetFullPath(absolutePath);
        }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (PathTooLongException) { return false; }

        // Windows paths are case-insensitive, so the same directory spelled with another case must
        // still match.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var directory = Path.GetDirectoryName(full);
        // Root is normalised the same way as the candidate so a trailing separator cannot make
        // equal paths differ.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root));
        // Only the immediate parent is compared; a file in a subfolder of the attachments
        // directory is refused.
        return directory is not null
               && string.Equals(Path.TrimEndingDirectorySeparator(directory), root, comparison)
               && string.Equals(Path.GetExtension(full), Extension, StringComparison.OrdinalIgnoreCase);
    }
}

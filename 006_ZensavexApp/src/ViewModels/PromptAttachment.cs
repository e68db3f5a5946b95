using System.IO;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A file attached to the chat prompt, shown as a chip:
/// image attachments show their picture in a small thumbnail, other files show just their
/// name, and directory attachments read as a name. <see cref="IsOwned"/> marks files
/// the app wrote itself rather than user files.
/// </summary>
public sealed record PromptAttachment(
    string FullPath,
    string DisplayName,
    bool IsImage,
    bool IsDirectory,
    bool IsOwned)
{
    /// <summary>True for plain files: not images and not directories.</summary>
    public bool IsPlainFile => !IsImage && !IsDirectory;

    /// <summary>Tooltip / accessible label for the chip's remove button.</summary>
    public string RemoveLabel => "Remove " + DisplayName;

    /// <summary>Path for the thumbnail image — only set for image attachments.</summary>
    public string? ThumbnailPath => IsImage ? FullPath : null;

    /// <summary>
    /// Build an attachment chip for a file or directory path.
    /// </summary>
    public static PromptAttachment ForPath(string path, bool isOwned)
    {
        // A directory is never marked as an image, even when its name ends in an image extension.
        // This keeps IsImage, IsDirectory and IsPlainFile mutually exclusive.
        var isDirectory = Directory.Exists(path);
        // Path.GetFileName returns an empty string when the path ends in a directory separator,
        // such as a drive root or "folder/". The display name then falls back to the full path so
        // the chip is never blank.
        var name = Path.GetFileName(path);
        return new PromptAttachment(
            path,
            string.IsNullOrEmpty(name) ? path : name,
            !isDirectory && DiffDocument.HasImageExtension(path),
            isDirectory,
            isOwned);
    }
}

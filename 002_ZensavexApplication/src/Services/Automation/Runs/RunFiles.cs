namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The two file postures in Zensavex's data folder: private to the owner, and shared for reading.</summary>
internal static class RunFiles
{
    /// <summary>Read and write for the owner, and traverse.</summary>
    private const UnixFileMode PrivateFolder = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>Read and write for the owner.</summary>
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Creates a folder the owner alone can read, write, and enter.</summary>
    /// <param name="path">The folder.</param>
    public static void CreatePrivateDirectory(string path)
    {
        // Windows has no Unix mode bits, so the folder is created with default permissions there.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }
        Directory.CreateDirectory(path, PrivateFolder);
    }

    /// <summary>Opens a file for reading while someone else may write or delete it.</summary>
    /// <param name="path">The file.</param>
    /// <returns>The stream.</returns>
    /// <exception cref="FileNotFoundException">The file is absent.</exception>
    public static FileStream OpenShared(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open,
        Access = FileAccess.Read,
        Share = FileShare.Read | FileShare.Write | FileShare.Delete
    });

    /// <summary>Reads a whole file while someone else may write it.</summary>
    /// <param name="path">The file.</param>
    /// <param name="maxBytes">The largest file Zensavex will read; a larger one is refused.</param>
    /// <returns>The bytes, or null when the file is absent.</returns>
    /// <exception cref="InvalidDataException">The file is larger than <paramref name="maxBytes"/>.</exception>
    public static byte[]? ReadAllBytes(string path, long maxBytes)
    {
        try
        {
            using var stream = OpenShared(path);
            // The size check comes before the buffer is allocated, so an oversized file never gets
            // a buffer of its length.
            if (stream.Length > maxBytes)
            {
                throw new InvalidDataException("The file is far too large to be one Zensavex wrote.");
            }
            // The length is read once; if another writer grows the file afterwards, only the bytes
            // present at that moment are read.
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Appends to a file, creating it private to the owner, without disturbing someone already writing it.</summary>
    /// <param name="path">The file.</param>
    /// <param name="bytes">The bytes.</param>
    public static void AppendPrivate(string path, ReadOnlySpan<byte> bytes)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.Append,
            Access = FileAccess.Write,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete
        };
        if (!OperatingSystem.IsWindows())
        {
            // The mode applies only when this call creates the file; an existing file keeps its
            // permissions.
            options.UnixCreateMode = PrivateFile;
        }

        using var stream = new FileStream(path, options);
        stream.Write(bytes);
    }

    /// <summary>Moves a file aside, failing instead of destroying whatever another writer has put there.</summary>
    /// <param name="path">The file.</param>
    /// <param name="suffix">The suffix appended to the path to form the new name.</param>
    /// <returns>True when it moved; false when another writer still holds it.</returns>
    public static bool MoveAside(string path, string suffix)
    {
        var destination = path + suffix;
        try
        {
            // A taken destination gets a unique suffix instead of being overwritten, so an earlier
            // moved-aside file survives.
            if (File.Exists(destination))
            {
                destination = path + suffix + "-" + Guid.NewGuid().ToString("N");
            }
            // With overwrite off, a destination created in the gap since the check makes the move
            // throw rather than replace it, and that gives false.
            File.Move(path, destination, overwrite: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

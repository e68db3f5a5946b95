namespace Zensavex.App.Services;

/// <summary>
/// Two-phase write (write temp, rename), shared by the save sites so none of them truncates
/// user data in place when a write fails.
/// A crash mid-write can only lose the temp file; the live path still holds the previous copy.
/// </summary>
internal static class AtomicFile
{
    public static async Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken)
    {
        var tempPath = PrepareTempPath(path);
        try
        {
            await File.WriteAllTextAsync(tempPath, content, cancellationToken);
            // The rename replaces the destination in one step; the temp file sits in the same
            // directory so it moves within one volume.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // If the move succeeded the temp file is gone, and this only cleans up after a failed
            // write or move.
            if (File.Exists(tempPath)) TryDelete(tempPath);
        }
    }

    public static void WriteAllBytes(string path, byte[] content)
    {
        var tempPath = PrepareTempPath(path);
        try
        {
            File.WriteAllBytes(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) TryDelete(tempPath);
        }
    }

    /// <summary>Best-effort delete — an orphaned temp file is the tidier of two failures.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* orphan is acceptable */ }
    }

    private static string PrepareTempPath(string path)
    {
        // Assumes a path with a directory part; the GUID suffix keeps concurrent writers to the
        // same file from sharing a temp file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path + ".zensavex-" + Guid.NewGuid().ToString("N") + ".tmp";
    }
}

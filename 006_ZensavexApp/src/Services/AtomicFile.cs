/*
 * Writes a file by first writing a uniquely named temp file beside the target and then moving it
 * over the target with overwrite. Readers see either the old content or the complete new content.
 * The finally block deletes the temp file whenever the move did not happen, such as after a failed
 * or cancelled write. TryDelete ignores every error.
 */
namespace Zensavex.App.Services;

internal static class AtomicFile
{
    public static async Task WriteAllTextAsync(
        string path,
        string content,
        CancellationToken cancellationToken)
    {
        var tempPath = PrepareTempPath(path);

        try
        {
            await File.WriteAllTextAsync(tempPath, content, cancellationToken);
            // Keeping the temp file in the target's directory means the move stays within a single
            // folder.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                TryDelete(tempPath);
            }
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
            if (File.Exists(tempPath))
            {
                TryDelete(tempPath);
            }
        }
    }

    public static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static string PrepareTempPath(string path)
    {
        // Creates the parent folder; the null-forgiving operator assumes the path has a directory
        // part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A GUID in "N" form (32 hex digits) keeps concurrent writers from sharing a temp name.
        return path + ".zensavex-" + Guid.NewGuid().ToString("N") + ".tmp";
    }
}

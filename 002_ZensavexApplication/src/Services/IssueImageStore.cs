using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// On-disk store for issue images (<see cref="IssueImage"/> rows' bytes),
/// laid out as <c>ArtifactsRoot/inbox/issue-id/ordinal-url-hash.ext</c>.
/// </summary>
/// <remarks>
/// Keyed by the issue's own id. Writes go to a temp file first and are then
/// renamed over the target.
/// </remarks>
internal static class IssueImageStore
{
    /// <summary>Where issue <paramref name="issueId"/>'s image files live under <paramref name="paths"/>.</summary>
    public static string DirectoryFor(IAppPaths paths, Guid issueId) =>
        Path.Combine(paths.ArtifactsRoot, "inbox", issueId.ToString("N"));

    /// <summary>
    /// Deterministic file name for an image: the zero-padded ordinal plus a
    /// short hash of the source URL, plus the (already sanitized) extension.
    /// </summary>
    public static string FileNameFor(int ordinal, string sourceUrl, string extension)
    {
        // The first 16 hex characters (64 bits of the SHA-256) keep names short while two
        // different URLs at the same ordinal still get different names; the same URL always yields
        // the same name, so re-importing overwrites instead of duplicating.
        var hash = Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceUrl)))[..16];
        // Ordinals 0–99 pad to two digits (7 gives "07-…"), so names sort by position; 100 and
        // above simply grow to three digits.
        return $"{ordinal:00}-{hash}{extension}";
    }

    /// <summary>
    /// Writes <paramref name="content"/> to the deterministic path for
    /// <paramref name="ordinal"/>/<paramref name="sourceUrl"/>,
    /// temp-then-<see cref="File.Move(string,string,bool)"/>-renamed. Returns
    /// the basename only, never a full path.
    /// </summary>
    public static async Task<string> SaveAsync(IAppPaths paths, Guid issueId, int ordinal, string sourceUrl, string extension, byte[] content, CancellationToken cancellationToken)
    {
        var dir = DirectoryFor(paths, issueId);
        Directory.CreateDirectory(dir);

        var fileName = FileNameFor(ordinal, sourceUrl, extension);
        var target = Path.Combine(dir, fileName);
        // The temp file sits in the same directory, so the move is a rename on one volume and
        // readers never see a half-written image.
        var temp = target + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, content, cancellationToken);
            // Overwrite is needed because the deterministic name may already exist from an earlier
            // save of the same image.
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // A failed or cancelled write must not leave a stray ".tmp" behind; the original
            // exception is rethrown unchanged.
            TryDelete(temp);
            throw;
        }

        // Only the basename is returned so stored rows stay valid if the artifacts root moves.
        return fileName;
    }

    /// <summary>
    /// Best-effort removal of <paramref name="images"/>' files, ignoring any
    /// IO failure (a missing file is already the desired end state). Does not
    /// remove <paramref name="images"/>' DB rows.
    /// </summary>
    public static void DeleteFiles(IAppPaths? paths, Guid issueId, IEnumerable<IssueImage> images)
    {
        // With no paths configured there is nothing on disk to touch, so this is a no-op rather
        // than an error.
        if (paths is null)
        {
            return;
        }

        var dir = DirectoryFor(paths, issueId);
        foreach (var image in images)
        {
            // Rows whose image was never saved have no file name and are skipped.
            if (image.FileName is not null)
            {
                TryDelete(Path.Combine(dir, image.FileName));
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // best-effort
        }
        catch (UnauthorizedAccessException)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Resolves each row's file into a <see cref="TaskImageItem"/> carrying
    /// its absolute path and alt text, skipping anything without a resolved
    /// filename or whose file is missing on disk.
    /// </summary>
    public static IReadOnlyList<TaskImageItem> Resolve(IAppPaths? paths, Guid issueId, IEnumerable<IssueImage> images)
    {
        if (paths is null)
        {
            return [];
        }

        var dir = DirectoryFor(paths, issueId);
        var list = new List<TaskImageItem>();
        foreach (var image in images)
        {
            if (image.FileName is null)
            {
                continue;
            }

            var full = Path.Combine(dir, image.FileName);
            // Files deleted or never written are dropped silently, so the result may be shorter
            // than the input.
            if (!File.Exists(full))
            {
                continue;
            }

            list.Add(new TaskImageItem(full, image.AltText));
        }

        return list;
    }

    /// <summary>
    /// Removes <paramref name="issueId"/>'s whole directory, ignoring IO failures.
    /// </summary>
    public static void Delete(IAppPaths? paths, Guid issueId)
    {
        if (paths is null)
        {
            return;
        }

        try
        {
            var dir = DirectoryFor(paths, issueId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (IOException)
        {
            // best-effort cleanup
        }
        catch (UnauthorizedAccessException)
        {
            // best-effort cleanup
        }
    }
}

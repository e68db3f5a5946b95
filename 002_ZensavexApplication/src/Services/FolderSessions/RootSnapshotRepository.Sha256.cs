using System.Security.Cryptography;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed partial class RootSnapshotRepository
{
    /// <summary>
    /// The SHA-256 of the session's side of a change, as lowercase hex: what a diff that shows no patch names the
    /// new content by. Null when the session has no regular file there.
    /// </summary>
    private static async Task<string?> SessionSha256Async(
        FolderSnapshotContext context, FolderChange change, CancellationToken cancellationToken)
    {
        var full = Path.Combine(context.Location.WorkTree, change.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        var info = new FileInfo(full);
        if (!info.Exists || info.LinkTarget is not null)
            return null;
        try
        {
            await using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken);
            return Convert.ToHexStringLower(hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

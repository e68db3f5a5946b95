/*
 * Writes a file through a uniquely named temporary file placed beside the target. The temporary
 * file is flushed to disk before it is moved or replaced into place, so the content is complete on
 * disk before it takes the target name. An optional callback can inspect the temp path and cancel
 * the commit, and replacing an existing file can be retried after transient sharing failures when
 * retries are requested.
 */
using System.Runtime.InteropServices;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

internal static class DurableFile
{
    /// <summary>
    /// These are the waits before each retry: four entries allow up to five replace attempts and at
    /// most 750 ms of sleeping in total.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> ReplaceRetryDelays =
    [
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200),
        TimeSpan.FromMilliseconds(400)
    ];

    // Windows exposes traversal lifecycle through FILE_SHARE_DELETE, which .NET does not
    // expose for reads. POSIX may unlink immediately or leave failures other than the
    // queried sharing failures; those preserve their original exception.
    internal static bool RetriesSharingFailures => OperatingSystem.IsWindows();
    
    public static void Write(
        string target, byte[] content, bool overwrite, IFolderFileSystem? fileSystem, DurableFilePermissions permissions) =>
        Write(target, content, overwrite, fileSystem, permissions, null, RetriesSharingFailures);

    public static void WriteNew(string target, byte[] content, DurableFilePermissions permissions) =>
        Write(target, content, false, null, permissions, null, false);

    /// <summary>
    /// Returns false only when beforeCommit rejects the temp file, which leaves the target
    /// untouched, and the finally block tries to delete the temp file on every exit path. Overwrite
    /// requires fileSystem because existing targets are replaced through its ReplaceFile.
    /// </summary>
    public static bool Write(
        string target, byte[] content, bool overwrite, IFolderFileSystem? fileSystem,
        DurableFilePermissions permissions, Func<string, bool>? beforeCommit, bool retrySharingFailures)
    {
        if (overwrite)
            ArgumentNullException.ThrowIfNull(fileSystem);

        // For example, target settings.json becomes settings.json.<32 hex digits>.tmp in the same
        // directory as the target.
        var temp = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, NewTempFile(permissions)))
            {
                stream.Write(content);
                stream.Flush(true);
            }

            if (beforeCommit is not null && !beforeCommit(temp))
                return false;

            if (!overwrite)
            {
                // This throws if the target already exists, so a new-file write never replaces
                // one.
                File.Move(temp, target, overwrite: false);
                return true;
            }

            return ReplaceWithRetry(temp, target, fileSystem!, retrySharingFailures,
                beforeCommit is null ? null : () => beforeCommit(temp));
        }
        finally
        {
            DiagnosticsJson.TryDelete(temp);
        }
    }

    private static FileStreamOptions NewTempFile(DurableFilePermissions permissions) =>
        permissions == DurableFilePermissions.Private
            ? DiagnosticsJson.NewPrivateFile()
            : new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };

    private static bool ReplaceWithRetry(
        string temp, string target, IFolderFileSystem fileSystem, bool retrySharingFailures, Func<bool>? recheck)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The recheck runs only before retries, because beforeCommit already approved the
                // temp file before the first attempt; a false result abandons the replace.
                if (attempt > 0 && recheck is not null && !recheck())
                    return false;
                fileSystem.ReplaceFile(temp, target);
                return true;
            }
            catch (Exception ex) when (retrySharingFailures && IsTransientSharingFailure(ex) &&
                                       attempt < ReplaceRetryDelays.Count)
            {
                Thread.Sleep(ReplaceRetryDelays[attempt]);
            }
        }
    }

    /// <summary>
    /// Any access-denied error counts as transient, as does an IOException whose HResult has 32 or
    /// 33 in its low 16 bits.
    /// </summary>
    private static bool IsTransientSharingFailure(Exception ex) =>
        ex is UnauthorizedAccessException ||
        ex is IOException && unchecked(ex.HResult & 0xFFFF) is 32 or 33;
}

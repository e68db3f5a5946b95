using System.Diagnostics;
using Zensavex.Platform.MacOS;
using Zensavex.Platform.Windows;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// The desktop recycle bin: sends a path to the platform's trash, and shows the trash afterwards.
/// </summary>
/// <remarks>
/// Only macOS and Windows are supported; on any other platform a move is reported as failed.
/// </remarks>
public sealed class RecycleBin : IRecycleBin
{
    /// <summary>
    /// Checks what the path names before anything is sent to the trash: a blank path, a link, or
    /// a path that no longer exists is reported as a failure rather than sent.
    /// </summary>
    /// <param name="path">The path to send to the trash.</param>
    /// <param name="cancellationToken">Checked once, before the move starts.</param>
    public Task<TrashResult> MoveToTrashAsync(string path, CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only up to this point; once the move is queued it runs to
        // completion, since a half-done trash move cannot be undone.
        cancellationToken.ThrowIfCancellationRequested();
        // The native calls block, so they run on the thread pool; CancellationToken.None keeps the
        // queued work from being dropped after the check above passed.
        return Task.Run(() => MoveCore(path), CancellationToken.None);
    }

    private static TrashResult MoveCore(string path)
    {
        // The checks can throw on a malformed or inaccessible path; that is turned into a failed
        // result instead of escaping the task.
        try
        {
            // Checked first so FileInfo is never built from an empty path.
            if (string.IsNullOrWhiteSpace(path))
            {
                return new TrashResult(TrashOutcome.Failed, null, "No path was given.");
            }
            // A link is named as such rather than sent to the trash.
            if (new FileInfo(path).LinkTarget is not null
                || new DirectoryInfo(path).LinkTarget is not null)
            {
                return new TrashResult(TrashOutcome.Failed, null,
                    "It is a link — remove the link instead.");
            }
            // A missing path is reported before either native call is made.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return new TrashResult(TrashOutcome.Failed, null, "It no longer exists.");
            }
        }
        catch (Exception ex)
        {
            return new TrashResult(TrashOutcome.Failed, null, ex.Message);
        }

        // The native call runs outside the try, so an exception it throws reaches the caller
        // through the task.
        var result = OperatingSystem.IsMacOS()
            ? MacOSTrash.MoveToTrash(path)
            : OperatingSystem.IsWindows()
                ? WindowsRecycleBin.MoveToTrash(path)
                : new TrashResult(TrashOutcome.Failed, null,
                    "Moving to the trash is supported on macOS and Windows only.");
        // An item the call reported moved must actually have left its place: a call that reports
        // success over a path still in use would otherwise be believed.
        if (result.Outcome == TrashOutcome.Moved && (File.Exists(path) || Directory.Exists(path)))
        {
            // The path the trash returned is dropped here, since nothing was shown to have moved.
            return new TrashResult(TrashOutcome.Failed, null, "The item is still in place.");
        }
        return result;
    }

    /// <summary>
    /// Shows the trash: on macOS the item is revealed in Finder, or the trash folder opened; on
    /// Windows the Recycle Bin is opened in Explorer.
    /// </summary>
    /// <param name="trashedPath">
    /// The path the trash returned for the item. On macOS an existing item is revealed in Finder;
    /// otherwise the user's trash folder is opened. Windows does not use it. Null is the same as
    /// no path.
    /// </param>
    /// <param name="cancellationToken">Unused: the window is opened by the OS.</param>
    public Task ShowInTrashAsync(string? trashedPath, CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsMacOS())
        {
            var info = new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
            };
            string trash;
            // Revealing needs an item that still exists; a null or since-removed path falls back
            // to opening the trash folder itself.
            if (trashedPath is not null && (File.Exists(trashedPath) || Directory.Exists(trashedPath)))
            {
                info.ArgumentList.Add("-R");
                info.ArgumentList.Add(trashedPath);
            }
            else
            {
                trash = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash");
                info.ArgumentList.Add(trash);
            }
            // The process is not awaited or disposed; the returned task is already complete.
            Process.Start(info);
        }
        else if (OperatingSystem.IsWindows())
        {
            // Explorer opens the Recycle Bin itself; the item is not selected there.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = false,
                ArgumentList = { "shell:RecycleBinFolder" },
            });
        }
        // On platforms other than macOS and Windows nothing is opened.
        return Task.CompletedTask;
    }
}

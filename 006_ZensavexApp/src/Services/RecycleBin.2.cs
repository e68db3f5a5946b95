using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Production <see cref="IRecycleBin"/>, routing to the OS recycle bin through
/// the platform services: the same bin Explorer and Finder empty, so restoring
/// via every file manager works.
/// </summary>
public sealed class RecycleBin : IRecycleBin
{
    /// <summary>
    /// The move runs off the caller's thread, and the caller receives the
    /// result.
    /// </summary>
    public Task<TrashResult> MoveToTrashAsync(string path, CancellationToken cancellationToken = default)
    {
        // An already-cancelled caller never starts the move.
        cancellationToken.ThrowIfCancellationRequested();

        // The token is not passed on, so once the move starts it runs to completion.
        return Task.Run(() => MoveCore(path), CancellationToken.None);
    }

    private static TrashResult MoveCore(string path)
    {
        // Guard first: a null/empty path, a link and an item that is already
        // gone are reported before the platform is asked.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new TrashResult(TrashOutcome.Failed, null, "No path was given.");
        }

        try
        {
            // A link is never trashed — removing the link is the user's call.
            if (new FileInfo(path).LinkTarget is not null
                || new DirectoryInfo(path).LinkTarget is not null)
            {
                return new TrashResult(TrashOutcome.Failed, null, "It is a link — remove the link instead.");
            }

            // Checked after the link test, so a broken link reports as a link rather than as gone.
            if (!File.Exists(path) && !System.IO.Directory.Exists(path))
            {
                return new TrashResult(TrashOutcome.Failed, null, "It no longer exists.");
            }
        }
        catch (Exception ex)
        {
            // Any failure while inspecting the path becomes a Failed result rather than a throw.
            return new TrashResult(TrashOutcome.Failed, null, ex.Message);
        }

        TrashResult result;
        if (OperatingSystem.IsMacOS())
        {
            result = Platform.MacOS.MacOSTrash.MoveToTrash(path);
        }
        else if (OperatingSystem.IsWindows())
        {
            result = Platform.Windows.WindowsRecycleBin.MoveToTrash(path);
        }
        else
        {
            // Unsupported is a value, not a throw.
            return new TrashResult(TrashOutcome.Failed, null, "Moving to the trash is supported on macOS and Windows only.");
        }

        // Confirm the item really left its place.
        if (result.Outcome is TrashOutcome.Trashed
            && (File.Exists(path) || System.IO.Directory.Exists(path)))
        {
            return new TrashResult(TrashOutcome.Failed, null, "The item is still in place.");
        }

        return result;
    }

    /// <summary>
    /// Reveals the recycle bin in the platform file manager. On macOS a
    /// trashed path that still resolves is selected inside the opened Trash;
    /// Windows opens shell:RecycleBinFolder.
    /// </summary>
    public Task ShowInTrashAsync(string trashedPath, CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsMacOS())
        {
            var si = new ProcessStartInfo { FileName = "open", UseShellExecute = false };
            // When the item still resolves in the bin, reveal it there;
            // otherwise open the bin itself.
            if (trashedPath is not null && (File.Exists(trashedPath) || System.IO.Directory.Exists(trashedPath)))
            {
                si.ArgumentList.Add("-R");
                si.ArgumentList.Add(trashedPath);
            }
            else
            {
                // The user's Trash folder.
                si.ArgumentList.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash"));
            }

            // Process.Start errors are not caught here and reach the caller.
            Process.Start(si);
        }
        else if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = false,
                ArgumentList = { "shell:RecycleBinFolder" },
            });
        }

        return Task.CompletedTask;
    }
}

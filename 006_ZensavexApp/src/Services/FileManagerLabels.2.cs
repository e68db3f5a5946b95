namespace Zensavex.App.Services;

/// <summary>
/// Platform-specific UI labels for opening files/folders in the OS file manager
/// (Finder on macOS, Explorer on Windows) and the current OS trash/wastebasket name
/// ("Trash" on macOS, "Recycle Bin" on Windows). Keeps context-menu items in
/// <c>FilesystemActions</c> accurate per platform instead of hardcoding one OS's names
/// regardless of which OS the binary is running on.
/// </summary>
public static class FileManagerLabels
{
    /// <summary>"Show in Finder…" on macOS, "Show in Explorer…" on Windows.</summary>
    public static string ShowInFileManager =>
        OperatingSystem.IsWindows() ? "Show in Explorer…" : "Show in Finder…";

    /// <summary>The current OS trash/wastebasket name: "Recycle Bin" on Windows, "Trash" on macOS.</summary>
    public static string TrashName =>
        TrashNameFor(OperatingSystem.IsWindows());

    /// <summary>The trash/wastebasket name for the given platform.</summary>
    internal static string TrashNameFor(bool isWindows) =>
        isWindows ? "Recycle Bin" : "Trash";

    /// <summary>
    /// "Show in Trash" on macOS, "Show in Recycle Bin" on Windows — matches the OS file
    /// manager's own terminology for its own trash/recycle-bin folder.
    /// </summary>
    public static string ShowInTrash => $"Show in {TrashName}";
}

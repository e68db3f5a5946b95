namespace Zensavex.App.Services;

/// <summary>
/// Explorer-menu labels, per platform. The tree's right-click offers "reveal in the
/// system file manager" and "send to the system Trash" — macOS calls these <c>Finder</c>
/// and <c>Trash</c>, Windows <c>Explorer</c> and the Recycle Bin.
/// </summary>
public static class FileManagerLabels
{
    /// <summary>Reveal the folder in the host file manager.</summary>
    public static string ShowInFileManager => OperatingSystem.IsWindows()
        ? "Show in Explorer…"
        : "Show in Finder…";

    /// <summary>The host OS's name for its deleted-items holding area.</summary>
    public static string TrashName
        => TrashNameFor(OperatingSystem.IsWindows());

    /// <summary>
    /// Takes the platform as an argument so either wording can be produced on any host; TrashName
    /// passes the real check. Every non-Windows host, Linux included, gets "Trash", just as
    /// ShowInFileManager falls to Finder.
    /// </summary>
    internal static string TrashNameFor(bool isWindows)
        => isWindows ? "Recycle Bin" : "Trash";

    /// <summary>Show the host OS's deleted-items holding area.</summary>
    public static string ShowInTrash => $"Show in {TrashName}";
}

/*
 * Holds fixed sidebar text, plus helpers that build counted labels and a shortcut tooltip worded
 * for the running platform.
 */
namespace Zensavex.App.ViewModels;

public static class SidebarCopy
{
    public const string SectionName = "Folders & repositories";
    public const string AllHeader = "ALL";
    public const string AddTitle = "Add a folder or repository";
    public const string EmptyStateLink = "Add a folder or repository";
    public const string NewSession = "New session";
    public const string SessionsHeader = "SESSIONS";
    public const string NewFolderSession = "New folder session";
    public const string ShowFewerSessions = "Show fewer";

    /// <summary>
    /// Computed on every read: macOS gets the ⌘N wording, other platforms Ctrl+N.
    /// </summary>
    public static string NewSessionTooltip => NewSessionTooltipFor(OperatingSystem.IsMacOS());

    internal static string NewSessionTooltipFor(bool mac) => mac ? "New session (⌘N)" : "New session (Ctrl+N)";

    public static string ShowMoreSessions(int hidden) => $"Show {hidden} more";

    /// <summary>
    /// Only exactly 1 is singular, so 0 gives "0 repositories".
    /// </summary>
    public static string RepositoryCountLabel(int count) => count == 1 ? "1 repository" : $"{count} repositories";
}

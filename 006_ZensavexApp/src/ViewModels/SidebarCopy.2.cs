/*
 * Holds fixed display text for the folders and repositories sidebar, plus a helper that words a
 * repository count.
 */
namespace Zensavex.App.ViewModels;

public static class SidebarCopy
{
    public const string SectionName = "Folders & repositories";
    public const string AllHeader = "ALL";
    public const string AddTitle = "Add a folder or repository";
    public const string EmptyStateLink = "Add a folder or repository";

    /// <summary>
    /// Only exactly 1 is singular; 0 gives "0 repositories", and 3 gives "3 repositories".
    /// </summary>
    public static string RepositoryCountLabel(int count) => count == 1 ? "1 repository" : $"{count} repositories";
}

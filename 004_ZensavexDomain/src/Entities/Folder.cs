/*
 * Builds folder records identified by a rooted source path, optionally inside an enclosing
 * repository, and derives a default display name from a path. Add rejects bad arguments before
 * constructing, and the properties are init-only afterwards.
 */
namespace Zensavex.Domain.Entities;

public class Folder
{
    private DateTime? _lastAgentActivityAt;

    public Guid Id { get; init; } = Guid.NewGuid();

    public required string SourceRoot { get; init; }

    public required string DisplayName { get; init; }

    public string? InsideRepositoryRoot { get; init; }

    public DateTime AddedAt { get; init; } = DateTime.UtcNow;

    public DateTime? LastAgentActivityAt { get => _lastAgentActivityAt; init => _lastAgentActivityAt = value; }

    public static Folder Add(
        string sourceRoot,
        string displayName,
        string? insideRepositoryRoot,
        DateTime addedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot) || !Path.IsPathRooted(sourceRoot))
        {
            throw new ArgumentException(
                "A folder is identified by its full path.",
                nameof(sourceRoot));
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("A folder needs a name to show.", nameof(displayName));
        }

        // Null means no enclosing repository, so it passes, while an empty string is rejected like
        // any unrooted path.
        if (insideRepositoryRoot is { Length: 0 } || insideRepositoryRoot is not null && !Path.IsPathRooted(insideRepositoryRoot))
        {
            throw new ArgumentException(
                "The enclosing repository is identified by its full path.",
                nameof(insideRepositoryRoot));
        }

        // Only the display name is trimmed; both paths are stored exactly as given.
        return new Folder
        {
            SourceRoot = sourceRoot,
            DisplayName = displayName.Trim(),
            InsideRepositoryRoot = insideRepositoryRoot,
            AddedAt = addedAtUtc
        };
    }

    /// <summary>
    /// Trailing separators are dropped first, so "/src/app/" yields "app"; a bare root such as "/"
    /// has no file name, so the input itself is returned.
    /// </summary>
    public static string DisplayNameFor(string sourceRoot)
    {
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourceRoot));
        return string.IsNullOrEmpty(name) ? sourceRoot : name;
    }
}

namespace Zensavex.Git;

/// <summary>
/// Spells out which redirection variables git child processes must not start with.
/// A repository location names something inside one particular checkout: a directory,
/// a work tree, an index file, or an object store. Inherited, it overrides every child
/// process's own resolution and points all of them at that one checkout, so a command
/// inspecting one checkout operates on a different one. Any of these arriving from the
/// parent process -- set deliberately, or by a hook or script doing similar for a child
/// it runs -- silently redirects everything.
/// </summary>
public static class GitChildEnvironment
{
    /// <summary>
    /// Kept as its own constant so callers can refer to the index-file variable by name; it is also
    /// one of the entries in the list below.
    /// </summary>
    public const string IndexFileVariable = "GIT_INDEX_FILE";

    // Git remaps the object IDs named inside an object through $GIT_DIR/info/grafts and
    // through replacement refs. Set, this variable switches that remapping off, so
    // inheriting it changes which objects every child reads.
    public const string NoReplaceObjectsVariable = "GIT_NO_REPLACE_OBJECTS";

    /// <summary>
    /// A name must match an entry exactly, under the chosen case rule; prefixes and similar names
    /// such as GIT_DIR_EXTRA are not location variables.
    /// </summary>
    public static readonly IReadOnlyList<string> LocationVariables =
    [
        "GIT_DIR",
        "GIT_WORK_TREE",
        IndexFileVariable,
        "GIT_OBJECT_DIRECTORY",
        "GIT_ALTERNATE_OBJECT_DIRECTORIES",
        "GIT_COMMON_DIR",
        "GIT_NAMESPACE",
        "GIT_PREFIX",
        "GIT_IMPLICIT_WORK_TREE",
        "GIT_SHALLOW_FILE",
        "GIT_GRAFT_FILE",
        "GIT_REPLACE_REF_BASE",
        NoReplaceObjectsVariable,
    ];

    /// <summary>
    /// Whether a name is a repository-location variable. Windows treats environment
    /// variable names case-insensitively while Unix does not; pass Zensavex's platform rule.
    /// </summary>
    public static bool IsLocationVariable(string name, bool ignoreCase)
    {
        var comparison = ignoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // A linear scan over thirteen names; order does not matter because any match returns true.
        foreach (var variable in LocationVariables)
        {
            if (string.Equals(name, variable, comparison))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears every repository-location variable from an environment being assembled for a
    /// child. Removing is not a fallback -- git treats a variable that is set but empty as
    /// given, and reports it as such.
    /// </summary>
    public static void RemoveFrom(IDictionary<string, string?> environment, bool ignoreCase)
    {
        // Keys are copied to an array first, because removing from a dictionary while enumerating
        // its live key collection throws.
        foreach (var name in environment.Keys.ToArray())
        {
            if (IsLocationVariable(name, ignoreCase))
            {
                // Removal rather than assigning an empty string, since an empty value still counts
                // as set.
                environment.Remove(name);
            }
        }
    }
}

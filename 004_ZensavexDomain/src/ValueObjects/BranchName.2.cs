namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// Client-side validation of a git branch name for the create-branch dialog
/// (git-branches-webview-design §4). Guards obviously-invalid input before the
/// backend's <c>create_branch</c> guard (validation-security-spec §6.3) does.
/// </summary>
public static class BranchName
{
    /// <summary>
    /// True when <paramref name="name"/> is a plausible git branch name:
    /// non-empty, no path-separator edges, none of git's forbidden sequences
    /// or characters, not a <c>.lock</c> suffix.
    /// </summary>
    public static bool IsValid(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name.StartsWith('/') || name.EndsWith('/')) return false;
        if (name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains("..") || name.Contains("@{")) return false;

        foreach (var ch in name)
        {
            var forbidden = ch is ' ' or '*' or ':' or '?' or '[' or '\\' or '^' or '~';
            if (forbidden) return false;
        }
        return true;
    }
}

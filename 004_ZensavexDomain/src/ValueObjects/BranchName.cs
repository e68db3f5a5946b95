namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// A Git branch name, checked against part of Git's <c>check-ref-format</c> rules: no space,
/// none of <c>~ ^ : ? * [</c> or a backslash, no slash at the start or end, no <c>.lock</c> at
/// the end, no two dots together and no <c>@{</c>.
/// </summary>
public static class BranchName
{
    public static bool IsValid(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // The ".lock" check ignores case, so "main.LOCK" is refused as well.
        if (name.StartsWith('/') || name.EndsWith('/') || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // ".." also refuses a name of only dots; a single leading dot or a trailing dot is still
        // accepted.
        if (name.Contains("..") || name.Contains("@{"))
        {
            return false;
        }

        foreach (var character in name)
        {
            // Control characters and DEL, which Git also refuses, are not checked here.
            if (character is ' ' or '~' or '^' or ':' or '?' or '*' or '[' or '\\')
            {
                return false;
            }
        }

        return true;
    }
}

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves the visible title of an agent workspace.
/// </summary>
public static class AgentWorkspaceNames
{
    /// <summary>
    /// The final visible title fallback. It is distinct from the
    /// MCP queued-session placeholder so the running workspace rename can
    /// tell "not named yet" apart from a user's session title.
    /// </summary>
    public const string NewWorkspace = "New workspace";

    public const int PromptTitleMaxLength = 60;

    private const int MinIdShapedHexLength = 6;

    /// <summary>
    /// The explicit title precedence: a GitHub issue title wins, then an
    /// agent-reported name, then a meaningful branch tail, then a cleaned
    /// prompt title, then a meaningful workspace folder name, and finally
    /// an explicit "New workspace" fallback.
    /// </summary>
    public static string Resolve(
        string? sourceIssueTitle,
        string? agentTitle,
        string? branchName,
        string? promptTitle,
        string? folderName = null)
    {
        // The order of these checks is the title precedence; moving one changes which source wins
        // when several are present.
        if (!string.IsNullOrWhiteSpace(sourceIssueTitle))
        {
            return sourceIssueTitle.Trim();
        }

        if (!string.IsNullOrWhiteSpace(agentTitle))
        {
            return agentTitle.Trim();
        }

        // Generated zensavex/terminal branches and id-like tails yield null here, so the prompt title
        // is used instead.
        if (MeaningfulBranchTail(branchName) is { } tail)
        {
            return tail;
        }

        if (!string.IsNullOrWhiteSpace(promptTitle))
        {
            return promptTitle.Trim();
        }

        // A bare folder name can be as locally generated as a branch:
        // accept it only when it carries real text.
        if (!string.IsNullOrWhiteSpace(folderName) && IsMeaningfulSegment(folderName.Trim()))
        {
            return folderName.Trim();
        }

        return NewWorkspace;
    }

    /// <summary>
    /// "Generated" means Zensavex's own mechanical branch (slot or random
    /// adjective-number slug) rather than a real name (ADR-089).
    /// </summary>
    public static bool IsGeneratedBranch(string? branchName)
    {
        if (string.IsNullOrWhiteSpace(branchName))
        {
            return false;
        }

        // Only branches under this exact case-sensitive prefix count as generated; the same slug
        // under any other prefix is treated as a real name.
        const string prefix = "zensavex/terminal/";
        var branch = branchName.Trim();
        return branch.StartsWith(prefix, StringComparison.Ordinal)
               && WorkspaceSlots.IsGeneratedName(branch[prefix.Length..]);
    }

    /// <summary>
    /// The title precedence for branch-derived names. GitHub
    /// issue, proposal and agent-session evidence still win above this
    /// helper in <see cref="Resolve"/>.
    /// </summary>
    public static string? MeaningfulBranchTail(string? branchName)
    {
        if (string.IsNullOrWhiteSpace(branchName) || IsGeneratedBranch(branchName))
        {
            return null;
        }

        // A trailing slash is trimmed first so that "feature/login/" still gives "login" rather
        // than an empty tail.
        var branch = branchName.Trim().TrimEnd('/');
        var slash = branch.LastIndexOf('/');
        var tail = slash >= 0 ? branch[(slash + 1)..] : branch;
        if (!IsMeaningfulSegment(tail))
        {
            return null;
        }

        return tail;
    }

    /// <summary>
    /// The shared naming spine's "meaningful path segment" applied to a
    /// branch tail or folder name (worktree naming v2).
    /// </summary>
    private static bool IsMeaningfulSegment(string segment)
    {
        // A segment needs at least one letter; all-digit tails such as "1234" are never used as
        // titles.
        if (segment.Length == 0 || !segment.Any(char.IsLetter))
        {
            return false;
        }

        // Six or more characters that are all hex digits look like a commit or id and are
        // rejected, e.g. "deadbeef"; "cafe" (4) and "feature" (contains non-hex letters) are kept.
        return segment.Length < MinIdShapedHexLength || !segment.All(IsHexDigit);
    }

    /// <summary>
    /// First line of the submitted prompt, cleaned to one non-empty line
    /// and truncated to 60 characters. Null when the prompt has no real
    /// text.
    /// </summary>
    public static string? PromptTitle(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings, and each line
        // goes to AgentSessionTitle.Clean, which returns null for lines it rejects, so blank
        // leading lines are skipped.
        foreach (var line in prompt.Split('\n'))
        {
            var title = AgentSessionTitle.Clean(line, PromptTitleMaxLength);
            if (title is not null)
            {
                return title;
            }
        }

        return null;
    }

    private static bool IsHexDigit(char c) => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
}

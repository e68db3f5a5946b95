using Zensavex.App.Services.Skills;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// The main checkout and the per-worktree git dir (commondir) for a cwd — derived from
/// the filesystem alone, so no git process can hang the discovery it feeds.
/// </summary>
internal static class GitLayout
{
    /// <summary>
    /// The project root for a Claude MCP projects key and the directory whose
    /// .claude/settings.local.json is effective.
    /// </summary>
    public static ClaudeProjectRoots? ClaudeRootsFor(string cwd)
    {
        var (folder, gitDir) = Locate(cwd);
        if (folder == null || gitDir == null)
            return null;
        // True whenever the common dir is named .git, which covers a plain checkout as well as a
        // worktree whose commondir points at one; both roots are then the directory holding that
        // .git.
        var linked = string.Equals(Path.GetFileName(gitDir), ".git", StringComparison.OrdinalIgnoreCase);
        var mainCheckout = linked ? Path.GetDirectoryName(gitDir)! : gitDir;
        return new ClaudeProjectRoots(mainCheckout, linked ? mainCheckout : folder, linked);
    }

    /// <summary>The worktree cwd, its git dir, and that dir's parent when the parent is a submodule's gitlink.</summary>
    public static IReadOnlyList<string> CodexTrustCandidates(string cwd)
    {
        var candidates = new List<string>();
        // Ordinal de-duplication keeps insertion order, so the canonical form is tried first.
        static void Add(string key, ref List<string> list)
        {
            if (!list.Contains(key, StringComparer.Ordinal))
                list.Add(key);
        }
        Add(Canonical(cwd), ref candidates);
        // The plain full path is offered too, so a key stored without canonicalization still
        // matches.
        Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd)), ref candidates);
        try
        {
            // A submodule's git dir parent shares its common dir; a normal repo's parent
            // resolves elsewhere or not at all.
            var gitDir = Locate(cwd).GitDir;
            var parent = gitDir is null ? null : Path.GetDirectoryName(gitDir);
            if (parent is not null)
            {
                var parentGitDir = Locate(parent).GitDir;
                if (parentGitDir is not null && SkillPaths.Comparer.Equals(parentGitDir, gitDir))
                    Add(Canonical(parent), ref candidates);
            }
        }
        catch (Exception)
        {
            // best effort
        }
        return candidates;
    }

    /// <summary>
    /// Walks up from the cwd to the first .git directory or gitdir file, returning the
    /// folder and its common git dir.
    /// </summary>
    public static (string? Folder, string? GitDir) Locate(string cwd)
    {
        try
        {
            var folder = new DirectoryInfo(Path.GetFullPath(cwd));
            // Stops at the filesystem root or after 64 levels, whichever comes first.
            for (var depth = 0; folder is not null && depth < 64; depth++, folder = folder.Parent)
            {
                var dotGit = Path.Combine(folder.FullName, ".git");
                // The nearest ancestor wins; a .git directory is checked before a .git file.
                if (Directory.Exists(dotGit))
                {
                    return (Canonical(folder.FullName), Canonical(CommonDirOf(dotGit)));
                }
                if (File.Exists(dotGit))
                {
                    var gitDir = ReadGitDirFile(dotGit, folder.FullName);
                    // An unusable gitdir file ends the search rather than continuing upward.
                    return gitDir is null
                        ? default
                        : (Canonical(folder.FullName), Canonical(CommonDirOf(gitDir)));
                }
            }
        }
        catch (Exception)
        {
            // best effort — a cwd we cannot inspect owns no verdict
        }
        return default;
    }

    /// <summary>Bounded reads — adversarial gitdir/commondir files must not produce large allocations.</summary>
    private static string CommonDirOf(string gitDir)
    {
        var commonDirFile = Path.Combine(gitDir, "commondir");
        if (!File.Exists(commonDirFile))
            return gitDir;
        var raw = ReadSmall(commonDirFile)?.Trim();
        // A relative commondir resolves against gitDir: /r/.git/worktrees/w with "../.." gives
        // /r/.git.
        return string.IsNullOrEmpty(raw) ? gitDir : Path.GetFullPath(Path.Combine(gitDir, raw));
    }

    private static string? ReadGitDirFile(string dotGitFile, string folder)
    {
        var text = ReadSmall(dotGitFile);
        if (text is null)
            return null;
        // Splitting on '\n' and trimming also handles CRLF line endings.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("gitdir:", StringComparison.Ordinal))
                return Path.GetFullPath(Path.Combine(folder, trimmed["gitdir:".Length..].Trim()));
        }
        return null;
    }

    private static string? ReadSmall(string path)
    {
        var info = new FileInfo(path);
        // Files over 64 KiB, or missing, yield null.
        return info.Exists && info.Length <= 65536 ? File.ReadAllText(path) : null;
    }

    /// <summary>Canonicalized so projects keys compare faithfully.</summary>
    private static string Canonical(string path)
        => Path.TrimEndingDirectorySeparator(SkillPaths.Canonicalize(path));
}

internal sealed record ClaudeProjectRoots(
    string McpProjectKey,
    string LocalSettingsRoot,
    bool LocalSettingsShared);

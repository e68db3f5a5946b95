using System.IO;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>Remove a skill by moving its folder to the system trash, or undo an install by removing the link.</summary>
public sealed class SkillRemovalService : ISkillRemovalService
{
    private readonly IRecycleBin _recycleBin;
    private readonly IGitWorkingCopy _git;
    public SkillRemovalService(IRecycleBin recycleBin, IGitWorkingCopy git) => (_recycleBin, _git) = (recycleBin, git);

    public async Task<SkillRemovalImpact> AssessAsync(SkillRemovalPlan plan, string? worktreePath, CancellationToken cancellationToken)
    {
        // Only a target inside the worktree can hold tracked files; anything else reports no count
        // rather than zero.
        if (worktreePath is null || !SkillRemovalPolicy.IsUnder(plan.Target.Path, worktreePath))
            return new SkillRemovalImpact(null);
        // Git pathspecs use forward slashes, so a Windows relative path is normalised before the
        // lookup.
        var relative = Path.GetRelativePath(worktreePath, plan.Target.Path).Replace('\\', '/');
        var tracked = await _git.ListTrackedFilesAsync(worktreePath, relative, cancellationToken);
        return new SkillRemovalImpact(tracked.Count);
    }

    public async Task<SkillRemovalResult> RemoveAsync(SkillRemovalPlan plan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = plan.Target.Path;
        // Validation runs before the link is read, so a path outside the skill root is refused
        // even if it is a link.
        Validate(plan);

        switch (plan.Action)
        {
            case SkillRemovalAction.RemoveLink:
            {
                // A link, and only a link. A real entry here was never ours.
                if (ReadLink(path) is null) throw Changed(plan);
                try { RemoveLink(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { throw new SkillRemovalException($"Couldn't remove the link {path}: {ex.Message}", ex); }
                // Re-reading after the delete confirms the link is gone; a delete that returned
                // without effect still fails loudly.
                if (ReadLink(path) is not null) throw new SkillRemovalException($"The link {path} is still there.");
                return new SkillRemovalResult(SkillRemovalAction.RemoveLink, null);
            }
            case SkillRemovalAction.MoveToTrash:
            default:
            {
                // The entry must not be a link and must match its kind: a file for a legacy
                // command, a folder otherwise. Anything else means the disk moved on since the
                // plan was made.
                if (ReadLink(path) is not null || !(plan.Skill.IsLegacyCommand ? File.Exists(path) : Directory.Exists(path)))
                    throw Changed(plan);
                // Don't let a cancelled request orphan a skill that's already gone.
                var trash = await _recycleBin.MoveToTrashAsync(path, CancellationToken.None);
                switch (trash.Outcome)
                {
                    case TrashOutcome.Trashed:
                        return new SkillRemovalResult(SkillRemovalAction.MoveToTrash, trash.TrashedPath);
                    // A real caution, not a footnote: this drive has no trash, so "remove" would be permanent.
                    case TrashOutcome.NoTrashOnVolume:
                        throw new SkillRemovalException(
                            "This drive has no trash, so the folder would have been deleted for good. Nothing was deleted.")
                            { NoTrashOnVolume = true };
                    // Any other outcome leaves the path in place; the provider's error is appended
                    // only when it gave one.
                    default:
                        var why = trash.Error;
                        throw new SkillRemovalException(why is null
                            ? $"Couldn't move {path} to the trash. Nothing was deleted."
                            : $"Couldn't move {path} to the trash. Nothing was deleted. {why}");
                }
            }
        }
    }

    /// <summary>Removes what the reparse point points at, not what's behind it.</summary>
    internal static void RemoveLink(string path)
    {
        // On Windows a directory link or junction must be removed with Directory.Delete, which
        // removes the link itself; elsewhere a link is deleted as a file.
        if (OperatingSystem.IsWindows() && File.GetAttributes(path).HasFlag(FileAttributes.Directory))
            Directory.Delete(path);
        else
            File.Delete(path);
    }

    private static void Validate(SkillRemovalPlan plan)
    {
        var entry = plan.Target;
        // Belt and braces over the parent check below: refuse anything that names no child at all.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(entry.Path));
        // A trailing separator is trimmed first, so "skills/foo/" still yields "foo" while
        // "skills/" or "skills/." yield nothing usable.
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..")
            throw new SkillRemovalException($"Refusing to remove {entry.Path}.");

        if (plan.Skill.IsLegacyCommand)
        {
            // A legacy command is a single .md file anywhere under the root; nested paths are
            // allowed here, unlike skill folders.
            if (!SkillRemovalPolicy.IsUnder(entry.Path, entry.RootPath) ||
                !entry.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                throw new SkillRemovalException($"Refusing to remove {entry.Path}: it isn't a command file.");
            return;
        }

        // A skill folder must sit directly in the root, so "root/a/b" or the root itself is
        // refused.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(entry.Path));
        if (parent is null || !SkillRemovalPolicy.PathEquals(parent, entry.RootPath))
            throw new SkillRemovalException($"Refusing to remove {entry.Path}: it isn't directly in {entry.RootPath}.");
    }

    private static SkillRemovalException Changed(SkillRemovalPlan plan) =>
        new($"{plan.Target.Path} changed since the list was read. Refresh and try again.");

    /// <summary>The target of a symlink, a junction, or a link to a file; null when the path is no link.</summary>
    private static string? ReadLink(string path)
    {
        // Either probe throws or returns null for a plain entry; any exception is read as "not a
        // link", which callers treat as a change.
        try { return new FileInfo(path).LinkTarget ?? new DirectoryInfo(path).LinkTarget; }
        catch (Exception) { return null; }
    }
}

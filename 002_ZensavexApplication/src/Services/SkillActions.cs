using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zensavex.Application.Services;

/// <summary>
/// A removal decision for one skill on one surface — pure data, reviewable long before the trash
/// UI exists.  Names which visible occurrence the action is for, what the action does to it, and
/// which sibling rows were cross-linked to it (projected, not recorded: <see cref="ISkillActions"/>
/// promises nothing about links Zensavex did not create, so after removing the canonical a link may
/// survive into a harness that is otherwise empty).
/// </summary>
public sealed record SkillRemovalPlan(
    DiscoveredSkill Skill,
    SkillEntry Target,
    SkillRemovalAction Action,
    IReadOnlyList<SkillEntry> OtherEntries);

/// <summary>
/// Pure decision logic for removing a skill, kept free of the filesystem and the trash so the
/// trickier rules are testable without a temp directory: which concrete row a surface's verb
/// names, and what removing it means.  <see cref="SkillsService"/> performs the actual move.
/// </summary>
public static class SkillRemovalPolicy
{
    /// <summary>The single concrete occurrence a removal verb on this surface refers to.</summary>
    /// <remarks>
    /// <para>
    /// <b>Machine screen</b> (worktree null): the user's own override wins — removing it must
    /// be able to reveal the instruction archive or the active plugin copy underneath it.
    /// </para>
    /// <para>
    /// <b>Workspace</b>: the row the ownership rule attributes to this checkout, if there is
    /// one.  Instruction archives and discoveredNested rows are owned by nothing there — and
    /// neither is the main checkout's fallback projection, which is still another checkout's
    /// row and stays visible under the workspace's foreign-skills toggle with its Remove
    /// verb retargeted at its owner.  Inherited plugin or config rows — and user
    /// and admin rows never copied into a worktree — are owned by another checkout, where the
    /// same row is the one that may be removed.
    /// </para>
    /// </remarks>
    public static SkillEntry? SurfaceEntry(DiscoveredSkill skill, SkillSurface surface, string? worktreeRoot)
    {
        switch (surface)
        {
            case SkillSurface.MachineScreen:
                // Only project or user rows count here; main-checkout fallback projections belong
                // to another checkout and are never the machine-level target.
                return skill.Entries.FirstOrDefault(e =>
                    !e.IsMainCheckoutFallback && e.Origin is SkillOrigin.Project or SkillOrigin.User);

            case SkillSurface.Workspace:
                // A workspace surface without a worktree root has nothing it can own.
                if (worktreeRoot is null)
                    return null;
                // IsUnder is segment-aware, so a sibling folder sharing a prefix with the worktree
                // root is not attributed to it.
                return skill.Entries.FirstOrDefault(e =>
                    !e.IsMainCheckoutFallback && e.Origin == SkillOrigin.Project && IsUnder(e.Path, worktreeRoot));

            default:
                return null;
        }
    }

    /// <summary>
    /// <c>null</c> when this surface has no removable row.  Otherwise the plan: a project
    /// directory takes the whole <c>&lt;name&gt;/</c> folder to the Trash — the rows
    /// cross-linked to it are reported in <see cref="SkillRemovalPlan.OtherEntries"/> for the
    /// confirmation dialog to quote — while a link or broken link removes only that one row.
    /// </summary>
    public static SkillRemovalPlan? Plan(DiscoveredSkill skill, SkillSurface surface, string? worktreeRoot)
    {
        var target = SurfaceEntry(skill, surface, worktreeRoot);
        // Rows that could not be read are never planned for removal.
        if (target is null || target.State == SkillEntryState.AccessDenied)
            return null;

        // Only a real directory is moved whole; a link or broken link removes just that row, and
        // its target is left alone.
        var whole = target.State != SkillEntryState.BrokenLink && target.LinkTarget is null;
        // Other rows exclude the target by reference and by path, so a second entry for the same
        // folder is not quoted as a separate casualty.
        var others = whole
            ? skill.Entries.Where(e => !ReferenceEquals(e, target) && !PathEquals(e.Path, target.Path)).ToList()
            : [];

        return new SkillRemovalPlan(skill, target, whole ? SkillRemovalAction.MoveToTrash : SkillRemovalAction.RemoveLink, others);
    }

    /// <summary><c>true</c> for the same file or directory, ignoring casing and trailing separators.</summary>
    internal static bool PathEquals(string a, string b)
        => RepositoryHelpers.PathComparer.Equals(Normalize(a), Normalize(b));

    /// <summary>
    /// <c>true</c> when <paramref name="path"/> is <paramref name="folder"/> itself or anything
    /// under it.  Segment-aware: <c>wt/.claude/skills-archive</c> is not under
    /// <c>wt/.claude/skills</c>.
    /// </summary>
    internal static bool IsUnder(string path, string folder)
    {
        var p = Normalize(path);
        var f = Normalize(folder);
        if (RepositoryHelpers.PathComparer.Equals(p, f))
            return true;

        // Prefix matching follows the platform comparer's case rule so IsUnder agrees with
        // PathEquals.
        var comparison = ReferenceEquals(RepositoryHelpers.PathComparer, StringComparer.Ordinal)
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Requiring a separator right after the folder prefix keeps "skills-archive" from counting
        // as under "skills".
        return p.Length > f.Length
            && p.StartsWith(f, comparison)
            && (p[f.Length] == Path.DirectorySeparatorChar || p[f.Length] == Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// GetFullPath resolves relative segments against the current directory, so relative inputs are
    /// compared as absolute paths.
    /// </summary>
    private static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

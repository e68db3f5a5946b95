namespace Zensavex.Application.Services;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// A harness-agnostic skill folder found by scanning a repository's
/// <c>.claude/skills/&lt;name&gt;/</c> or <c>.agents/skills/&lt;name&gt;/</c> directory
/// (or, for Claude, the legacy <c>.claude/commands/&lt;name&gt;.md</c> flat form).
/// <para>
/// A skill is a directory anchored by a <c>SKILL.md</c>; sibling files or subfolders in that
/// directory are supporting files preserved as-is. Only the primary <c>SKILL.md</c> (or the
/// legacy command <c>.md</c>) is parsed by default. <see cref="HarnessKind"/> is the owner
/// of the anchoring tree, or the sole owner after a duplicate merge.
/// </para>
/// </summary>
public sealed record DiscoveredSkill(
    string HarnessKind,
    SkillScope Scope,
    string Name,
    string Description,
    string DirectoryPath,
    string SkillFilePath,
    string MarkdownBody,
    string RepositoryName,
    string? PluginName,
    bool IsLegacyCommand,
    int SupportingFileCount)
{
    /// <summary>
    /// Every on-disk entry that shares the canonical skill NAME. The first is the winner
    /// (the one an agent would load); later ones are shadowed. A <see cref="DiscoveredSkill"/> with
    /// no entries collapses to the winner alone for backwards compat — so a caller that constructs
    /// one directly (tests, the empty sentinel) keeps its single-entry behaviour unchanged.
    /// </summary>
    public IReadOnlyList<SkillEntry> Entries { get; init; } = System.Array.Empty<SkillEntry>();

    /// <summary>Resolved real path for a symlinked per-skill root, or <c>null</c> for an ordinary copy.</summary>
    public string? ResolvedPath { get; init; }

    /// <summary>
    /// The merged winner entry, or <c>null</c> when <see cref="Entries"/> is empty (a skill built
    /// directly, e.g. the empty sentinel). A resolved skill always has its winner as entry[0].
    /// </summary>
    public SkillEntry? Primary => Entries.Count > 0 ? Entries[0] : null;

    /// <summary>
    /// The ordered on-disk paths of the merged entries behind this ONE skill identity, in entry order.
    /// Empty for a directly-constructed record with no entries.
    /// </summary>
    public IReadOnlyList<string> EntryPaths => Entries.Select(e => e.Path).ToList();

    /// <summary>The winner entry's origin; without entries, derived from <see cref="Scope"/> (Project, Plugin, otherwise Machine).</summary>
    public SkillOrigin Origin => Primary?.Origin
        ?? Scope switch
        {
            SkillScope.Project => SkillOrigin.Project,
            SkillScope.Plugin  => SkillOrigin.Plugin,
            _                  => SkillOrigin.Machine,
        };

    /// <summary>
    /// The DISTINCT source harnesses whose on-disk tree defines this one skill NAME — e.g.
    /// a skill defined in BOTH <c>.claude</c> and <c>.codex</c> reports
    /// <c>["claude","codex"]</c>. A directly-constructed record with no entries falls back to its
    /// anchoring <see cref="HarnessKind"/>.
    /// </summary>
    public IReadOnlyList<string> SeenBy => Entries.Count > 0
        ? Entries.SelectMany(e => e.SeenBy).Distinct().ToList()
        : new List<string> { HarnessKind };

    /// <summary>The distinct profile labels across the merged entries — empty for non-profiled harnesses.</summary>
    public IReadOnlyList<string> ProfileLabels => Entries.SelectMany(e => e.ProfileLabels ?? System.Array.Empty<string>()).Distinct().ToList();

    /// <summary>Readability of the winner entry — <see cref="SkillEntryState.Readable"/> for ordinary skills and direct records.</summary>
    public SkillEntryState State => Primary?.State ?? SkillEntryState.Readable;

    /// <summary>Symlink target for a symlinked per-skill root, or <c>null</c> for an ordinary copy.</summary>
    public string? LinkTarget => Primary?.LinkTarget;

    /// <summary>True when the winner was discovered from the shared main-source tree rather than that harness' native tree.</summary>
    public bool IsMainCheckoutFallback => Primary?.IsMainCheckoutFallback ?? false;

    /// <summary>Plugin install scope; null for non-plugin skills.</summary>
    public PluginInstallScope? PluginScope { get; init; }

    /// <summary>Plugin version; null when none is known.</summary>
    public string? PluginVersion { get; init; }

    /// <summary>Repo root the skill is scoped to; null when not set.</summary>
    public string? ScopedToRoot { get; init; }
}

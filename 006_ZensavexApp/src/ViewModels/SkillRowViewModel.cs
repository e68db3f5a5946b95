using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.Services.Skills;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One skill, shaped for the panel and the read-only detail view — from the
/// project's Skills page, or the inspector on a workspace's Repo skills tab.
/// <paramref name="worktreeRoot"/> is the inspector's workspace: header and
/// reveal-in-file-manager then show the copy that workspace sits on.
/// </summary>
public sealed class SkillRowViewModel
{
    public SkillRowViewModel(DiscoveredSkill skill, string? worktreeRoot = null)
    {
        Skill = skill;
        WorktreeRoot = worktreeRoot;
        // On the project page the plan is built for the Skills surface with no workspace; with a
        // workspace it is built for that workspace's Repo skills tab.
        RemovalPlan = SkillRemovalPolicy.Plan(
            skill,
            worktreeRoot == null ? SkillSurface.ProjectSkills : SkillSurface.WorkspaceSkills,
            worktreeRoot);
        // With a workspace the order is: that workspace's own project copy, then the main
        // checkout's fallback copy, then the winner. A project copy in another worktree is never
        // chosen here.
        DisplayEntry = worktreeRoot == null
            ? skill.Primary
            : skill.Entries.FirstOrDefault(e =>
                  e.Origin == SkillOrigin.Project && SkillPaths.IsUnder(e.Path, worktreeRoot))
              ?? skill.Entries.FirstOrDefault(e => e.IsMainCheckoutFallback)
              ?? skill.Primary;

        // The detail view prints the body in the markdown viewer, so a skill
        // whose README leads with a badge must not print a broken image.
        MarkdownBody = InboxPanelViewModel.StripImages(skill.MarkdownBody, true);
    }

    /// <summary>The discovered skill; <c>Skill.Primary</c> is what the harness loads.</summary>
    public DiscoveredSkill Skill { get; }

    /// <summary>The workspace the inspector is anchored to, or <c>null</c> on the project page.</summary>
    public string? WorktreeRoot { get; }

    /// <summary>
    /// Which copy of the skill the row is about: on a workspace, its own
    /// project copy, else the main checkout's fallback copy; otherwise the winner.
    /// </summary>
    public SkillEntry DisplayEntry { get; }

    /// <summary>The skill's name — its folder name, which the standard makes authoritative.</summary>
    public string Name => Skill.Name;

    /// <summary>
    /// How each toolbar's remove button is labelled for this row — the plan
    /// built alongside it, or null where the delete never changes anything.
    /// </summary>
    public SkillRemovalPlan? RemovalPlan { get; }

    /// <summary>Whether a toolbar's remove button offers this row at all.</summary>
    public bool CanRemove => RemovalPlan != null;

    /// <summary>The button's label — "Remove link" only when the winner is one.</summary>
    public string RemoveLabel =>
        RemovalPlan?.Action == SkillRemovalAction.RemoveLink
            ? "Remove link"
            : $"Move to {FileManagerLabels.TrashName}…";

    /// <summary>The harness name (Claude, Codex, OpenCode).</summary>
    public string HarnessDisplayName => AiHarness.ForKind(Skill.HarnessKind).DisplayName;

    /// <summary>The harness's brand mark, for the leading tile.</summary>
    public Geometry BrandGeometry =>
        HarnessIcons.BrandFor(DisplayEntry?.HarnessKind ?? Skill.HarnessKind);

    // The display follows the chosen entry, so selecting a profile copy
    // shows that copy's origin and profiles instead of the winner's.
    private SkillOrigin Origin => DisplayEntry?.Origin ?? Skill.Origin;

    /// <summary>
    /// With no entry the row reads as Readable, so it shows no trouble chip and no state text.
    /// </summary>
    private SkillEntryState State => DisplayEntry?.State ?? SkillEntryState.Readable;

    /// <summary>Where the skill came from, phrased for the detail view.</summary>
    public string ScopeLabel
    {
        get
        {
            // The order of the cases below has no effect, since each origin maps to one label. Any
            // origin not listed falls to "Machine".
            switch (Origin)
            {
                case SkillOrigin.Project:
                    // A copy loaded from the main checkout is named as such
                    // rather than as the project's own.
                    return DisplayEntry?.IsMainCheckoutFallback == true
                        ? "Main checkout"
                        : string.IsNullOrWhiteSpace(DisplayEntry?.RepositoryName ?? Skill.RepositoryName)
                            ? "Project"
                            : $"Project · {DisplayEntry?.RepositoryName ?? Skill.RepositoryName}";
                // The label shows the plugin name cut before its '@', so "tools@market" reads
                // "Plugin · tools". A plugin with no name still gets its install scope appended.
                case SkillOrigin.Plugin:
                    var plugin = string.IsNullOrWhiteSpace(Skill.PluginName) ? "Plugin" : $"Plugin · {PluginShortName}";
                    var scope = Skill.PluginScope switch
                    {
                        PluginInstallScope.Project => " (project)",
                        PluginInstallScope.Local => " (local)",
                        _ => string.Empty,
                    };
                    return plugin + scope;
                case SkillOrigin.Profile:
                    var labels = DisplayEntry?.ProfileLabels;
                    // Only the first profile is named. The other profiles show in ProfilesText on
                    // views that are not a profile copy.
                    return labels is { Count: >= 1 }
                        ? $"Profile · {labels[0]}"
                        : "Profile";
                case SkillOrigin.Synced:
                    return "Synced";
                case SkillOrigin.Managed:
                    return "Managed";
                case SkillOrigin.System:
                    return "System";
                default:
                    return "Machine";
            }
        }
    }

    /// <summary>
    /// The name is cut only when '@' comes after at least one character. A name that starts with
    /// '@' is kept whole rather than cut to nothing.
    /// </summary>
    private string PluginShortName
    {
        get
        {
            var name = Skill.PluginName ?? string.Empty;
            var at = name.IndexOf('@');
            return at > 0 ? name.Substring(0, at) : name;
        }
    }

    /// <summary>Whether this is a pre-standard loose <c>.md</c> command.</summary>
    public bool IsLegacyCommand => Skill.IsLegacyCommand;

    /// <summary>Whether this entry is a broken symlink whose target is gone.</summary>
    public bool IsBroken => State == SkillEntryState.Broken;

    /// <summary>Whether Zensavex is denied read access to this entry.</summary>
    public bool IsAccessDenied => State == SkillEntryState.AccessDenied;

    /// <summary>Whether this entry is readable.</summary>
    public bool IsReadable => State == SkillEntryState.Readable;

    /// <summary>
    /// Short trouble-chip label for a failed entry, or <c>null</c> when the
    /// skill reads fine — the header chips only surface the failures.
    /// </summary>
    public string? StateBadge => State switch
    {
        SkillEntryState.Broken => "broken link",
        SkillEntryState.AccessDenied => "no access",
        _ => null,
    };

    /// <summary>
    /// Explanation of a failed entry for the detail pane, or <c>null</c> when
    /// the skill reads fine.
    /// </summary>
    public string? StateText
    {
        get
        {
            switch (State)
            {
                case SkillEntryState.Broken:
                    return "Broken link — the folder it points to no longer exists. Removing the link deletes nothing else.";
                case SkillEntryState.AccessDenied:
                    // The Full Disk Access advice is only shown on macOS. Other systems get the
                    // plain permissions hint.
                    return OperatingSystem.IsMacOS()
                        ? "Zensavex can't read this folder. If it lives in iCloud Drive, Desktop or Documents, allow Zensavex Full Disk Access in System Settings › Privacy & Security; otherwise check its permissions."
                        : "Zensavex can't read this folder — check its permissions.";
            }
            return null;
        }
    }

    /// <summary>
    /// The path of the entry this row is about; without an entry, the legacy
    /// command's file or the skill's folder.
    /// </summary>
    public string EntryPath =>
        DisplayEntry?.Path
        ?? (Skill.IsLegacyCommand ? Skill.SkillFilePath! : Skill.DirectoryPath);

    /// <summary>The skill's folder, or the folder holding a legacy command's file.</summary>
    public string DirectoryPath =>
        DisplayEntry is { } entry
            ? Skill.IsLegacyCommand ? Path.GetDirectoryName(EntryPath) ?? Skill.DirectoryPath : EntryPath
            : Skill.DirectoryPath;

    /// <summary>The path of SKILL.md, or the command file for a legacy command.</summary>
    public string SkillFilePath =>
        DisplayEntry is { } entry
            ? Skill.IsLegacyCommand ? EntryPath : Path.Combine(EntryPath, "SKILL.md")
            : Skill.SkillFilePath!;

    /// <summary>
    /// The path "Reveal in file manager" selects: the skill's folder where it
    /// can be read, its root entry where it can't — so the manager opens and
    /// shows the link itself rather than erroring on the target.
    /// </summary>
    public string RevealPath => !IsReadable
        ? DisplayEntry?.RootPath ?? DirectoryPath
        : DirectoryPath;

    /// <summary>
    /// Where a directory entry's symlink points, drawn as an arrow under the
    /// path; null for an ordinary copy.
    /// </summary>
    public string? LinkText => DisplayEntry?.LinkTarget is { } t ? $"↪ {t}" : null;

    /// <summary>"Seen by Claude, Codex, OpenCode", phrased for the detail view.</summary>
    public string SeenByText =>
        "Seen by " + string.Join(", ", Skill.SeenBy.Select(k => AiHarness.ForKind(k).DisplayName));

    /// <summary>One-line note on how <see cref="SeenByText"/> is derived — and why it can be wrong.</summary>
    public string SeenByTooltip =>
        "Worked out from the folders each agent reads. Environment variables set only in your shell "
        + "(CODEX_HOME, OPENCODE_DISABLE_*) are invisible to Zensavex, so treat this as a best guess.";

    /// <summary>
    /// The profiles carrying a copy of this skill, for the detail view — null
    /// when there are none. (A profile copy's own view shows the
    /// <see cref="ScopeLabel"/> instead.)
    /// </summary>
    public string? ProfilesText
    {
        get
        {
            // A profile copy's own view already names its profile in ScopeLabel, so the list is
            // dropped here rather than repeated.
            if (Origin == SkillOrigin.Profile)
            {
                return null;
            }

            var profiles = Skill.ProfileLabels;
            return profiles.Count > 0
                ? "also: " + string.Join(", ", profiles)
                : null;
        }
    }

    /// <summary>
    /// The note under the path for the scopes that can't be edited here —
    /// pointing at where the skill's editable original lives. Null where the
    /// skill is editable here.
    /// </summary>
    public string? ReadOnlyHint => Origin switch
    {
        // A repo copy loaded from the main checkout is a fallback — say so.
        SkillOrigin.Project when DisplayEntry?.IsMainCheckoutFallback == true =>
            "From the main checkout: Claude loads these because this worktree has no .claude/skills of its own. They're read-only here.",
        SkillOrigin.Project when WorktreeRoot == null =>
            "Change project skills from the workspace's Repo skills tab — an edit in the main checkout doesn't reach a workspace's branch.",
        SkillOrigin.Synced =>
            "Synced from claude.ai — manage it there. A copy removed here is downloaded again.",
        SkillOrigin.Plugin =>
            "Part of a plugin — it comes and goes with the plugin.",
        SkillOrigin.Managed =>
            "Installed by your administrator.",
        SkillOrigin.System =>
            "Bundled with the agent.",
        _ => null,
    };

    /// <summary>First line of the description, for the panel.</summary>
    public string? DescriptionPreview
    {
        get
        {
            var description = Skill.Description;
            if (string.IsNullOrWhiteSpace(description))
            {
                return null;
            }

            // A newline at index 0 keeps the whole description rather than giving an empty
            // preview. A trailing '\r' is removed by Trim.
            var newline = description.IndexOf('\n');
            var firstLine = (newline > 0 ? description.Substring(0, newline) : description).Trim();
            return firstLine;
        }
    }

    /// <summary>The full description, for the collapsible row.</summary>
    public string? Description => Skill.Description;

    /// <summary>
    /// The body to render for this skill — <see cref="DiscoveredSkill.MarkdownBody"/>
    /// (SKILL.md's, or a legacy command's) with its image runs removed so a
    /// broken relative image can't print the preview's placeholder.
    /// </summary>
    public string MarkdownBody { get; }

    /// <summary>A "3 supporting files" hint when the skill ships supporting files; null otherwise.</summary>
    public string? SupportingFilesLabel
    {
        get
        {
            var count = Skill.SupportingFileCount;
            // Zero gives null, so the label is hidden rather than reading "0 supporting files".
            return count == 0 ? null : count == 1 ? "1 supporting file" : $"{count} supporting files";
        }
    }
}

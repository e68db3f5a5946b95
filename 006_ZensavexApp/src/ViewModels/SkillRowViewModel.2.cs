using Avalonia.Media;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.App.Services.Skills;

namespace Zensavex.App.ViewModels;

/// <summary>One skill folder as the Assistant's Skills tab shows it.</summary>
public sealed class SkillRowViewModel
{
    public SkillRowViewModel(DiscoveredSkill skill, string? worktreeRoot = null)
    {
        Skill = skill;
        WorktreeRoot = worktreeRoot;
        // A null worktree root means the row is viewed across all project agents, so removal is
        // planned for that surface; a root confines the plan to the worktree.
        RemovalPlan = SkillRemovalPolicy.Plan(
            skill,
            worktreeRoot is null ? SkillSurface.AllProjectAgents : SkillSurface.Worktree,
            worktreeRoot);
        // In a worktree view, prefer an entry the tree owns and that sits under its root, then the
        // main-checkout fallback, then the skill's primary entry.
        DisplayEntry = worktreeRoot is null
            ? skill.Primary
            : skill.Entries.FirstOrDefault(e => e.Origin == SkillOrigin.WorktreeOwn
                   && SkillPaths.IsUnder(e.Path, worktreeRoot))
                ?? skill.Entries.FirstOrDefault(e => e.IsMainCheckoutFallback)
                ?? skill.Primary;
        // Images are stripped once here, not on every read of the body.
        MarkdownBody = InboxPanelViewModel.StripImages(skill.MarkdownBody, allowRemote: true);
    }

    public DiscoveredSkill Skill { get; }

    /// <summary>The worktree whose root the row is being viewed under; every entry action must be confined to it.</summary>
    public string? WorktreeRoot { get; }

    /// <summary>The entry the row speaks for under its view, for display and every entry action. In a worktree
    /// view a row without a tree-owned entry shows the inherited main-checkout entry instead, if there is one.</summary>
    public SkillEntry? DisplayEntry { get; }

    public string Name => Skill.Name;

    public SkillRemovalPlan? RemovalPlan { get; }

    public bool CanRemove => RemovalPlan is not null;

    /// <summary>The removal control's label, by what confirming it will do: removing a link, or a move to the trash.</summary>
    public string RemoveLabel => RemovalPlan?.Action == SkillRemovalAction.UnregisterInstall
        ? "Remove link"
        : $"Move to {FileManagerLabels.TrashName}…";

    public string HarnessDisplayName => AiHarness.ForKind(Skill.HarnessKind).DisplayName;

    public Geometry? BrandGeometry => HarnessIcons.BrandFor(DisplayEntry?.HarnessKind ?? Skill.HarnessKind);

    /// <summary>
    /// With no displayed entry, the row falls back to the skill's own origin.
    /// </summary>
    private SkillOrigin Origin => DisplayEntry?.Origin ?? Skill.Origin;
    /// <summary>
    /// With no displayed entry the row counts as readable, so no state badge or text appears.
    /// </summary>
    private SkillEntryState State => DisplayEntry?.State ?? SkillEntryState.Readable;

    /// <summary>
    /// A worktree-own entry inherited from the main checkout is labelled as such before any
    /// repository name is considered.
    /// </summary>
    public string ScopeLabel => Origin switch
    {
        SkillOrigin.WorktreeOwn => DisplayEntry?.IsMainCheckoutFallback == true
            ? "Main checkout"
            : string.IsNullOrWhiteSpace(DisplayEntry?.RepositoryName ?? Skill.RepositoryName)
                ? "Project"
                : $"Project · {DisplayEntry?.RepositoryName ?? Skill.RepositoryName}",
        SkillOrigin.Plugin => string.IsNullOrWhiteSpace(Skill.PluginName)
            ? "Plugin"
            : $"Plugin · {PluginShortName}" + (Skill.PluginScope switch
            {
                PluginInstallScope.Project => " (project)",
                PluginInstallScope.Local => " (local)",
                _ => string.Empty
            }),
        SkillOrigin.Profile => DisplayEntry?.ProfileLabels is [var first, ..] ? $"Profile · {first}" : "Profile",
        SkillOrigin.CloudSync => "Synced",
        SkillOrigin.Managed => "Managed",
        SkillOrigin.Bundled => "System",
        _ => "Machine"
    };

    private string PluginShortName
    {
        get
        {
            var full = Skill.PluginName ?? string.Empty;
            // Only an '@' after the first character splits the name: "fmt@market" shows "fmt",
            // while "@fmt" or a name without '@' is kept whole.
            var at = full.IndexOf('@');
            return at > 0 ? full[..at] : full;
        }
    }

    public bool IsLegacyCommand => Skill.IsLegacyCommand;
    public bool IsBroken => State == SkillEntryState.Broken;
    public bool IsAccessDenied => State == SkillEntryState.AccessDenied;
    public bool IsReadable => State == SkillEntryState.Readable;

    /// <summary>A small badge for rows that can't be used as found; null for readable ones.</summary>
    public string? StateBadge => State switch
    {
        SkillEntryState.Broken => "broken link",
        SkillEntryState.AccessDenied => "no access",
        _ => null
    };

    public string? StateText => State switch
    {
        SkillEntryState.Broken => "Broken link — the folder it points to no longer exists. "
                                  + $"Removing the link deletes nothing else.",
        SkillEntryState.AccessDenied =>
            OperatingSystem.IsMacOS()
                ? "Zensavex can't read this folder. If it lives in iCloud Drive, Desktop or Documents, allow Zensavex Full Disk Access in System Settings › Privacy & Security; otherwise check its permissions."
                : "Zensavex can't read this folder — check its permissions.",
        _ => null
    };

    /// <summary>The path of the displayed entry; for a legacy command its file, otherwise its folder.</summary>
    public string EntryPath
        => DisplayEntry?.Path ?? (Skill.IsLegacyCommand ? Skill.SkillFilePath : Skill.DirectoryPath);

    /// <summary>
    /// A legacy command's entry path is its file, so the folder is that file's parent; otherwise
    /// the entry path is the folder itself.
    /// </summary>
    public string DirectoryPath
        => DisplayEntry is null
            ? Skill.DirectoryPath
            : Skill.IsLegacyCommand
                ? Path.GetDirectoryName(EntryPath) ?? Skill.DirectoryPath
                : EntryPath;

    /// <summary>
    /// For a folder skill the file is SKILL.md inside the entry path; a legacy command's entry path
    /// already is the file.
    /// </summary>
    public string SkillFilePath
        => DisplayEntry is null
            ? Skill.SkillFilePath
            : Skill.IsLegacyCommand
                ? EntryPath
                : Path.Combine(EntryPath, "SKILL.md");

    /// <summary>What the Reveal action opens; for an unreadable entry the parent folder, since the path itself can't be shown as such.</summary>
    public string RevealPath
        => IsReadable ? DirectoryPath : (DisplayEntry?.RootPath ?? DirectoryPath);

    public string? LinkText => DisplayEntry?.LinkTarget is { } target ? $"↪ {target}" : null;

    public string SeenByText
        => "Seen by " + string.Join(", ", Skill.SeenBy.Select(k => AiHarness.ForKind(k).DisplayName));

    public string SeenByTooltip
        => "Worked out from the folders each agent reads. Environment variables set only in your shell "
           + "(CODEX_HOME, OPENCODE_DISABLE_*) are invisible to Zensavex, so treat this as a best guess.";

    /// <summary>The “also: …” line: other catalog profiles holding the same skill on disk. A profile row
    /// needs no “also” line.</summary>
    public string? ProfilesText
    {
        get
        {
            // A profile row already names its profile in the scope label, so repeating it would be
            // redundant.
            if (Origin is SkillOrigin.Profile) return null;

            var also = Skill.ProfileLabels;
            return also.Count == 0 ? null : "also: " + string.Join(", ", also);
        }
    }

    /// <summary>Why a row's actions are disabled; null when they're available.</summary>
    public string? ReadOnlyHint => Origin switch
    {
        SkillOrigin.WorktreeOwn when DisplayEntry?.IsMainCheckoutFallback == true =>
            "From the main checkout: Claude loads these because this worktree has no .claude/skills of its own. "
            + "They're read-only here.",
        SkillOrigin.WorktreeOwn when WorktreeRoot is null =>
            "Change project skills from the workspace's Repo skills tab — an edit in the main checkout "
            + "doesn't reach a workspace's branch.",
        SkillOrigin.CloudSync => "Synced from claude.ai — manage it there. A copy removed here is downloaded again.",
        SkillOrigin.Plugin => "Part of a plugin — it comes and goes with the plugin.",
        SkillOrigin.Managed => "Installed by your administrator.",
        SkillOrigin.Bundled => "Bundled with the agent.",
        _ => null
    };

    /// <summary>First line of the description, used as the collapsed preview.</summary>
    public string? DescriptionPreview
    {
        get
        {
            var text = Skill.Description;
            if (string.IsNullOrWhiteSpace(text)) return null;

            // A newline at index 0 is not treated as a break, so the whole text is trimmed instead
            // and the preview is not left empty.
            var firstNewline = text.IndexOf('\n');
            return (firstNewline > 0 ? text[..firstNewline] : text).Trim();
        }
    }

    public string? Description => Skill.Description;

    /// <summary>The SKILL.md body with images stripped; null if there is none.</summary>
    public string? MarkdownBody { get; }

    /// <summary>
    /// Zero gives null so the label can be hidden rather than reading "0 supporting files".
    /// </summary>
    public string? SupportingFilesLabel => Skill.SupportingFileCount switch
    {
        0 => null,
        1 => "1 supporting file",
        var n => $"{n} supporting files"
    };
}

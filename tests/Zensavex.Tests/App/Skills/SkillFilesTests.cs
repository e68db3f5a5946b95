/*
 * Builds skills on disk under a per-test temp folder and runs the discovery service and the folder
 * reader directly on them. The first test links a repository skill into a machine skills folder
 * through a symbolic link and expects one discovered skill named from its frontmatter. The second
 * reads paths relative to a skill folder and checks three things: the frontmatter is split off, a
 * path leaving the folder is refused, and a linked file is reported without its content.
 */
using Zensavex.App.Services.Skills;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// The skills screen's file services as the program registers them (ISkillDiscoveryService, ISkillFolderReader),
/// over a temp home and a temp repository.
/// </summary>
public sealed class SkillFilesTests : IDisposable
{
    /// <summary>
    /// The N-format GUID keeps concurrent runs in separate folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zensavex-skills-" + Guid.NewGuid().ToString("N"));

    public SkillFilesTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Creates any missing parent folders and returns the full path; the second test uses that path
    /// to find the skill folder.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private const string SkillText = "---\nname: release-notes\ndescription: Drafts release notes from the log\n---\n# Release notes\n\nRead `template.md`.\n";

    [Fact]
    public async Task A_repository_skill_linked_into_the_machine_folder_is_one_skill_named_by_its_frontmatter()
    {
        Write("repo/.claude/skills/notes/SKILL.md", SkillText);
        Write("repo/.claude/skills/notes/template.md", "## Changes\n");
        var claudeHome = Path.Combine(_root, "home", ".claude");
        Directory.CreateDirectory(Path.Combine(claudeHome, "skills"));
        // The link makes the same skill folder reachable both from the home skills folder and from
        // the repository, so discovery meets it twice.
        Directory.CreateSymbolicLink(Path.Combine(claudeHome, "skills", "notes"), Path.Combine(_root, "repo", ".claude", "skills", "notes"));

        // Neither the .codex folder nor the .agents/skills folder is created, so only the Claude
        // home and the repository hold skills.
        ISkillDiscoveryService discovery = new SkillDiscoveryService(
            claudeHome, Path.Combine(_root, "home", ".codex"), Path.Combine(_root, "home", ".agents", "skills"));
        var result = await discovery.DiscoverAsync([new SkillRepoRef("repo", Path.Combine(_root, "repo"))]);

        var skill = Assert.Single(result.Skills);
        Assert.Equal("release-notes", skill.Name);
        Assert.Equal("Drafts release notes from the log", skill.Description);
        // template.md is the one supporting file; SKILL.md itself is not counted.
        Assert.Equal(1, skill.SupportingFileCount);
        Assert.False(skill.IsLegacyCommand);
        Assert.DoesNotContain("description:", skill.MarkdownBody);
        // At least one of the skill's entries carries the symbolic link's target.
        Assert.Contains(skill.Entries, e => e.LinkTarget is not null);
    }

    [Fact]
    public async Task A_skill_file_previews_without_its_frontmatter_and_nothing_outside_or_behind_a_link_is_read()
    {
        var skillDir = Path.GetDirectoryName(Write("skills/notes/SKILL.md", SkillText))!;
        var secret = Write("secret.txt", "do not show");
        File.CreateSymbolicLink(Path.Combine(skillDir, "linked.txt"), secret);
        ISkillFolderReader reader = new SkillFolderReader();

        var preview = await reader.ReadAsync(skillDir, "SKILL.md");
        Assert.Equal(SkillFilePreviewKind.Markdown, preview.Kind);
        Assert.StartsWith("# Release notes", preview.Text);
        Assert.Contains("name: release-notes", preview.Frontmatter);

        // From skills/notes, "../../secret.txt" resolves to the temp root's secret.txt, which is
        // outside the skill folder, so the reader refuses it and returns no text.
        var escaped = await reader.ReadAsync(skillDir, "../../secret.txt");
        Assert.Equal(SkillFilePreviewKind.Refused, escaped.Kind);
        Assert.Null(escaped.Text);

        // linked.txt sits inside the folder but points at the same secret; the reader reports it
        // as a link and returns no text from behind it.
        var linked = await reader.ReadAsync(skillDir, "linked.txt");
        Assert.Equal(SkillFilePreviewKind.Link, linked.Kind);
        Assert.Null(linked.Text);
    }
}

/*
 * Writes a skill's SKILL.md with frontmatter under a temp root, opens it in
 * MarkdownDocumentViewModel and checks the pane's ready state, file name, markdown text and
 * displayed path. The temp root given as the third constructor argument is deleted on dispose.
 */
using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// The workspace's document pane (MarkdownDocumentViewModel, as the agent panel builds it for a markdown file the
/// terminal links) showing a skill's SKILL.md.
/// </summary>
public sealed class MarkdownDocumentScreenTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-skill-doc-").FullName;

    public void Dispose()
    {
        // IOException is ignored so a file still held open does not fail the run.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_skills_SKILL_md_opens_in_the_document_pane()
    {
        var file = Path.Combine(_root, ".claude", "skills", "greet", "SKILL.md");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, "---\nname: greet\ndescription: Greets the user.\n---\n# Greet\n\nSay **hello**.\n");
        var pane = new MarkdownDocumentViewModel(_ => Task.CompletedTask, _ => Task.CompletedTask, _root);

        await pane.OpenAsync(file);

        // StatusText is the message xUnit prints if the pane is not ready.
        Assert.True(pane.IsReady, pane.StatusText);
        Assert.Equal("SKILL.md", pane.FileName);
        Assert.Contains("# Greet", pane.Markdown);
        Assert.Contains("Say **hello**.", pane.Markdown);
        // The path starts with "~" because the file lies under the root passed to the constructor,
        // which the pane shows as the home prefix.
        Assert.Equal("~/.claude/skills/greet/SKILL.md", pane.DisplayPath);
    }
}

using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.Skills;

/// <summary>
/// Reads the YAML frontmatter block (between two <c>---</c> lines) at the top of a SKILL.md or other
/// markdown file: <see cref="Split"/> separates it from the body, <see cref="Parse"/> also reads
/// its name and description.
/// </summary>
internal static class SkillFrontmatter
{
    /// <summary>
    /// The frontmatter's lines (without the fences) and the body after it. Text without a leading
    /// fence, or with no closing one, has no frontmatter and is all body.
    /// </summary>
    public static (string? Frontmatter, string Body) Split(string text)
    {
        var content = text.TrimStart('\uFEFF');
        var firstEnd = content.IndexOf('\n');
        if (firstEnd < 0 || content[..firstEnd].Trim() != "---")
        {
            return (null, text);
        }

        var position = firstEnd + 1;
        while (position <= content.Length)
        {
            var end = content.IndexOf('\n', position);
            var line = end < 0 ? content[position..] : content[position..end];
            if (line.Trim() == "---")
            {
                var frontmatter = content[(firstEnd + 1)..position].TrimEnd('\r', '\n');
                var body = end < 0 ? string.Empty : content[(end + 1)..];
                return (frontmatter, body);
            }

            if (end < 0)
            {
                break;
            }
            position = end + 1;
        }

        return (null, text);
    }

    /// <summary>The skill's name and description from its frontmatter (null when absent), and its body.</summary>
    public static SkillFrontmatterResult Parse(string text)
    {
        var (name, description, _) = SkillFrontmatterLite.Read(text);
        return new SkillFrontmatterResult(
            string.IsNullOrWhiteSpace(name) ? null : name,
            string.IsNullOrWhiteSpace(description) ? null : description,
            Split(text).Body);
    }
}

namespace Zensavex.App.Services.Skills;

/// <summary>
/// Name, description and body taken from a skill file's frontmatter.
/// </summary>
public sealed record SkillFrontmatterResult(string? Name, string? Description, string Body);

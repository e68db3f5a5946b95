namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>A Claude Code profile we can install into.</summary>
public sealed record CatalogClaudeTarget(string ConfigDir, string Label);

namespace Zensavex.Application.Services;

/// <summary>Where a discovered skill comes from.</summary>
public enum SkillOrigin
{
    Project,
    User,
    Machine,
    System,
    Managed,
    Plugin,
    ClaudePlugin,
    PluginCatalog,
    Harness,
    Profile,
    RepositoryRegistered,
    Synced
}

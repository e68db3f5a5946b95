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
    Profile,
    Synced,
    // The discovery scan's names for the same origins: a repository's own skills, a harness home's, a plugin's.
    RepositoryRegistered = Project,
    Harness = User,
    PluginCatalog = Plugin,
    ClaudePlugin = Plugin
}

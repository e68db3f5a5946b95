namespace Zensavex.Application.Services;

/// <summary>The scope a skill is installed at.</summary>
public enum SkillScope
{
    Project,
    Machine,
    Plugin,
    // The discovery scan's names for the same scopes.
    Repository = Project,
    Personal = Machine
}

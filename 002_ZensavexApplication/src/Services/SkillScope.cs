namespace Zensavex.Application.Services;

/// <summary>The scope a skill is installed at.</summary>
public enum SkillScope
{
    Project,
    Repository,
    Personal,
    Machine,
    Plugin
}

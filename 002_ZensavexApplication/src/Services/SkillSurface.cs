namespace Zensavex.Application.Services;

/// <summary>The screen a skill row is shown on.</summary>
public enum SkillSurface
{
    MachineScreen,
    ProjectSkills,
    Workspace,
    WorkspaceSkills
}

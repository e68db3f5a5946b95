namespace Zensavex.Application.Services;

/// <summary>The screen a skill row is shown on.</summary>
public enum SkillSurface
{
    MachineScreen,
    Workspace,
    // The Skills screens' names for the same surfaces: the project page (no worktree), a workspace's Repo skills tab.
    ProjectSkills = MachineScreen,
    WorkspaceSkills = Workspace
}

namespace Zensavex.Application.Services;

/// <summary>What removing a skill does on disk.</summary>
public enum SkillRemovalAction
{
    MoveToTrash,
    RemoveLink,
    RemoveLinkOnly
}

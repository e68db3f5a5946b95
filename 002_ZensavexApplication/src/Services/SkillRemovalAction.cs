namespace Zensavex.Application.Services;

/// <summary>What removing a skill does on disk.</summary>
public enum SkillRemovalAction
{
    MoveToTrash,
    RemoveLink,
    // The Skills screen's name for the same action.
    RemoveLinkOnly = RemoveLink
}

/*
 * Declares the states of a clone, of the choice for a path inside a repository, of a project row
 * as it is checked and added, and of checklist items.
 */
using Avalonia;
using Zensavex.Domain;

namespace Zensavex.App.ViewModels.Onboarding;

public enum OnboardingCloneState
{
    None,
    Running,
    Failed,
    ClonedNotAdded
}

public enum OnboardingInsideChoice
{
    None,
    Repository,
    Folder
}

public enum OnboardingProjectRowState
{
    Idle,
    Checking,
    Repository,
    Folder,
    InsideRepository,
    Denied,
    Missing,
    Blocked,
    Stuck,
    Added,
    Failed
}

public enum ChecklistItemState
{
    Pending,
    Current,
    Done
}

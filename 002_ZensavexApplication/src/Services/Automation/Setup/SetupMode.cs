namespace Zensavex.Application.Services.Automation.Setup;

// How this draft's proposals were (or will be) produced — and therefore how the transcript reads.
// A hand-written workflow's purpose and chat are empty, so nothing of it is shown as a typed
// description (reference: workflows, Automation Setup Behavior).
public enum SetupMode
{
    /// <summary>
    /// None means no proposal source has been chosen yet.
    /// </summary>
    None,
    History,
    Manual,
    Template,
    Editing,
}

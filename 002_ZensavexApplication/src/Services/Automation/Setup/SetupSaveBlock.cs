namespace Zensavex.Application.Services.Automation.Setup;

// Every save-gate decision: why a click could not write and what the next move is —
// nothing buries the user (reference: workflows, Automation Setup Behavior).
public enum SetupSaveBlock
{
    /// <summary>
    /// None alone allows the save; every other value names what blocks it.
    /// </summary>
    None,
    NoProposal,
    Saved,
    Busy,
    LocalElement,
    OpenQuestion,
    /// <summary>
    /// The workflow changed on disk since it was loaded, so saving would overwrite it.
    /// </summary>
    ChangedOnDisk,
}

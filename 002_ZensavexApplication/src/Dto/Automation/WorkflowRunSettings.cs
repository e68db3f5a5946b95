namespace Zensavex.Application.Dto.Automation;

/// <summary>What the 'Run' button needs to know about the designer it is starting.</summary>
/// <remarks>
/// A run belongs to the file as SAVED ON DISK, not the designer's unsaved edit. A run is a
/// durable thing (a job, a child process, remote effects, a record of what it did), so the file
/// it ran has to be a file: one that exists where the coordinator can find it and was written
/// when the record says. The unsaved text is none of those: it may have no path (an unsaved new
/// workflow), and its bytes are not on disk (the user's edits). The host settles the unsaved
/// changes BEFORE this can be built, so "over the saved text" is always what the user chose.
/// </remarks>
/// <param name="Start">How the run may begin when its plan finds no stored trigger.</param>
/// <param name="Background">True to run and return, following progress via the Activity view (the default for a
/// file the user did not just open deliberately). False to stay on the designer and follow the run into its
/// console, for the user who is waiting for it.</param>
public sealed record WorkflowRunSettings(WorkflowStartPolicy Start, bool Background)
{
    /// <summary>A run that asks how to start when no trigger is stored, in the background.</summary>
    public static WorkflowRunSettings Default { get; } = new(WorkflowStartPolicy.Ask, Background: true);
}

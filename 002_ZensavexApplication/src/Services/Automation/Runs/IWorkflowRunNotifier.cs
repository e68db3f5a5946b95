namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Raised on every run write the store accepts. Nothing is serialized, so the UI's fresh reads are
/// the path this event prompts.
/// Invariant: fires synchronously on the thread that wrote the run's record — a cross-thread UI
/// consumer is the consumer's concern, not the bus's.
/// </summary>
public interface IWorkflowRunNotifier
{
    // Payload: the run id. Agent output does NOT emit this.
    event EventHandler<string> RunChanged;
}

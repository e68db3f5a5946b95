namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The closed .fact.step status set.
/// </summary>
public static class FactStepStatuses
{
    /// <summary>
    /// In progress.
    /// </summary>
    public const string Running = "running";

    /// <summary>
    /// Completed.
    /// </summary>
    public const string Done = "done";

    /// <summary>
    /// Completed unsuccessfully.
    /// </summary>
    public const string Failed = "failed";

    /// <summary>
    /// Deliberately not performed.
    /// </summary>
    public const string Skipped = "skipped";
}

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The closed .fact.step kind set.
/// </summary>
public static class FactStepKinds
{
    /// <summary>
    /// A unit of work the step claims to do.
    /// </summary>
    public const string Work = "work";

    /// <summary>
    /// A verification the step performed.
    /// </summary>
    public const string Check = "check";

    /// <summary>
    /// An effect the step produced outside the run.
    /// </summary>
    public const string Action = "action";

    /// <summary>
    /// A narrative note.
    /// </summary>
    public const string Note = "note";
}

namespace Zensavex.Application.Dto.Automation.Runs;
/// <summary>
/// Uniquely identifies one step attempt: the run id alongside the executor id.
/// </summary>
/// <param name="RunId">The run's id.</param>
/// <param name="ExecId">The step attempt's id.</param>
public readonly record struct StepKey(string RunId, string ExecId)
{
    /// <inheritdoc />
    public override string ToString() => RunId + "/" + ExecId;
}

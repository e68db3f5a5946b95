namespace Zensavex.Application.Dto.Automation.Runs;
/// <summary>
/// A step that was left interrupted by a crash and has been adopted by the recovery sweep.
/// </summary>
/// <param name="Key">The step's run + executor identity.</param>
/// <param name="Harness">The agent harness whose subprocess was still running, or <c>null</c>.</param>
/// <param name="SessionId">The agent session id, or <c>null</c>.</param>
/// <param name="OrphanKilled">Whether the recovery sweep killed an orphaned subprocess.</param>
public sealed record InterruptedStep(StepKey Key, string? Harness, string? SessionId, bool OrphanKilled);

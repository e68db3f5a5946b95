using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// What an agent step's harness runs in: a Zensavex worktree on a per-run branch, or the live working
// copy when the user asks. Creation goes through the repositories owner (never git from
// here) and honors repository-lifecycle — managed worktrees are persisted and use their verified
// managed path/branch; unmanaged local sources receive REQUIRED createWorktree in the owner's
// existing single-use create → list-before-write → repair path, validate source plus success-marked
// .zensavex-worktree-checkout.json, and pin that path/branch. Resume validation failure replaces only
// that accountable workspace and converts the turn to fresh once. Repository lookup keeps the
// frozen first-match rule.
public interface IRunWorkspace
{
    /// <summary>
    /// Fails as a unit: a validation failure on resume replaces that workspace once and starts the
    /// turn fresh.
    /// </summary>
    Task<RunWorkspace> EnsureAsync(
        AutomationRun run, string repository, string branch, string mode,
        string harness, string execId, CancellationToken ct);
}

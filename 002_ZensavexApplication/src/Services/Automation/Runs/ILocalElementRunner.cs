using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The seam a local-element node crosses: a resolved package, entry artifact, and invocation in;
// the result out. Tests substitute a test runner.
public interface ILocalElementRunner
{
    /// <summary>
    /// Takes an already resolved invocation; resolution happens before this call.
    /// </summary>
    Task<LocalElementRunResult> RunAsync(LocalElementInvocation invocation, CancellationToken ct);
}

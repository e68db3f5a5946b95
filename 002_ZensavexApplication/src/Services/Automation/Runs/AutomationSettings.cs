using Zensavex.Application.Dto.Automation;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Live reads of the automation settings: the
/// <c>experimental.automation</c> enablement flag and each workflow's start
/// policy, both fresh per call (no cache).
/// </summary>
/// <remarks>
/// Every read opens its own <see cref="IServiceScope"/> over the scoped
/// stores, so a caller constructed as a process singleton is safe. Failures
/// propagate.
/// </remarks>
public sealed class AutomationSettings : IAutomationSettings
{
    private readonly IServiceScopeFactory _scopes;

    public AutomationSettings(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    /// <summary>
    /// The bool setting <c>experimental.automation</c> (default off).
    /// </summary>
    public async Task<bool> IsEnabledAsync(CancellationToken ct)
    {
        // A fresh scope per call keeps scoped stores out of this long-lived object and disposes
        // them when the read ends.
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // The default false means automation stays off until the setting is written.
        return await settings
            .GetBoolAsync("experimental.automation", false, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The persisted start-policy mode of <paramref name="workflowId"/>, per
    /// the workflow's run settings read fresh.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="workflowId"/> is
    /// blank.</exception>
    public async Task<WorkflowStartPolicy> StartPolicyAsync(
        string workflowId,
        CancellationToken ct)
    {
        // A blank id throws before any scope is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);

        // Each call reads run settings anew, so a policy change applies to the next event without
        // a restart.
        using var scope = _scopes.CreateScope();
        var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
        var runSettings = await library
            .GetRunSettingsAsync(workflowId, ct)
            .ConfigureAwait(false);
        return runSettings.Start;
    }
}

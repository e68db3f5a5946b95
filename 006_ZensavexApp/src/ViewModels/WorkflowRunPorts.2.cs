using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The five ports the Workflow run surface is built from (specification
/// UI/07 §7): the source that lists runs (§6.1), the trigger/cancel port
/// (§6.2), the pending-question reader (§6.3), the durable decision log
/// (§6.4), and the agent feed store (§6.5).
/// </summary>
/// <remarks>
/// <para>
/// Grouping them lets the page, its per-question rows, and the shell's
/// attention goal each receive one source contract from DI instead of five.
/// </para>
/// <para>
/// A port may be absent: a slot left unregistered by the composition comes
/// back null, and every consumer of this record treats a null
/// <em>member</em> the way it treats no runs at all (specification UI/07
/// §3.2). The record itself is never null — resolving it always yields a
/// value — so the page can be built from a provider that holds none of the
/// ports.
/// </para>
/// </remarks>
/// <param name="Query">The run list's source and the open run's reader
/// (§6.1). Null renders "no runs" (the default on <see cref="None"/>).</param>
/// <param name="Notifier">Starts a run and cancels one (§6.2). Null leaves
/// both unavailable and says why.</param>
/// <param name="Inbox">The pending-question reader and answerer (§6.3). Null
/// renders no question cards and no stacking indicator.</param>
/// <param name="Ingress">The durable decision log the run engine drives
/// (§6.4 / UI/07 §7).</param>
/// <param name="Feeds">The source the feed view backs onto (§6.5).</param>
public sealed record WorkflowRunPorts(
    IWorkflowRunQuery? Query,
    IWorkflowRunNotifier? Notifier,
    IRunInbox? Inbox,
    IAutomationIngress? Ingress,
    IAgentFeedStore? Feeds)
{
    /// <summary>The reason a start or a cancel cannot be offered when its port
    /// is absent.</summary>
    public const string NoEngineReason = "Runs need the run engine, which this build of Zensavex does not include yet.";

    /// <summary>Resolves every port the composition registered (specification
    /// UI/07 §7). Unregistered ones are left null — the UI treats that as no
    /// runs, quietly (§3.2), never as a failure.
    /// </summary>
    /// <param name="services">The composition's service provider.</param>
    public static WorkflowRunPorts Resolve(IServiceProvider services)
    {
        // Only a missing provider throws. Each port that is not registered becomes null instead.
        ArgumentNullException.ThrowIfNull(services);
        // GetService returns null for an unregistered service rather than throwing. Any mix of
        // present and absent ports therefore still gives a usable record, and a provider with no
        // ports gives the same result as None.
        return new(
            services.GetService<IWorkflowRunQuery>(),
            services.GetService<IWorkflowRunNotifier>(),
            services.GetService<IRunInbox>(),
            services.GetService<IAutomationIngress>(),
            services.GetService<IAgentFeedStore>());
    }

    /// <summary>A set with every port absent.</summary>
    public static WorkflowRunPorts None { get; } = new(null, null, null, null, null);
}

using System;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Triggers;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The automation-run port bundle: the seam between the runs page and the
/// host's run engine.
/// </summary>
/// <remarks>
/// Every member may be null. This build of Zensavex does not ship the run engine,
/// so the host resolves the ports it has and leaves the rest null; the page
/// then stands down to its empty state instead of failing to render.
/// </remarks>
public sealed record WorkflowRunPorts(
    IWorkflowRunQuery? Query,
    IWorkflowRunNotifier? Notifier,
    IRunInbox? Inbox,
    IAutomationIngress? Ingress,
    IAgentFeedStore? Feeds,
    ITriggerRunActivity? Triggers = null)
{
    /// <summary>A bundle with no ports at all.</summary>
    public static WorkflowRunPorts None { get; } = new(
        Query: null,
        Notifier: null,
        Inbox: null,
        Ingress: null,
        Feeds: null,
        Triggers: null);

    /// <summary>The single empty-state message every automation page shares.</summary>
    public const string NoEngineReason =
        "Runs need the run engine, which this build of Zensavex does not include yet.";

    /// <summary>
    /// Any port with no registration comes back null rather than throwing, so a host that has no
    /// engine still yields a usable bundle. Passing a null provider throws.
    /// </summary>
    public static WorkflowRunPorts Resolve(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new WorkflowRunPorts(
            Query: services.GetService<IWorkflowRunQuery>(),
            Notifier: services.GetService<IWorkflowRunNotifier>(),
            Inbox: services.GetService<IRunInbox>(),
            Ingress: services.GetService<IAutomationIngress>(),
            Feeds: services.GetService<IAgentFeedStore>(),
            Triggers: services.GetService<ITriggerRunActivity>());
    }
}

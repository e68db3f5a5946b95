/*
 * Builds the dependency graph of the workflow-automation feature inside one extension method,
 * registering every service as a singleton so the whole app shares one instance of each. Factory
 * lambdas run only when a service is first resolved, so a missing dependency surfaces then, not
 * here; `GetRequiredService` throws, while `GetService` hands the constructor null. Several
 * concrete types are registered once and then re-exposed under interfaces through lambdas that
 * return that same instance, so state is shared across those views. Step actions and expectation
 * probes are registered repeatedly under one interface and consumed as ordered collections.
 */
using System;

using Microsoft.Extensions.DependencyInjection;

using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Setup;
using Zensavex.Application.Services.Automation.Telegram;
using Zensavex.Application.Services.Automation.Triggers;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Service registration for the workflow-automation feature.
/// </summary>
public static class AutomationServices
{
    /// <summary>
    /// Registers the automation services as singletons.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <returns>The same collection, so calls can be chained.</returns>
    public static IServiceCollection AddAutomation(this IServiceCollection services)
    {
        // A null collection throws here, before any service is added.
        ArgumentNullException.ThrowIfNull(services);
        // The automation folder, built from the app's paths.
        services.AddSingleton<IAutomationPaths>(sp =>
            new AutomationPaths(sp.GetRequiredService<Domain.Interfaces.IAppPaths>().DataRoot,
                sp.GetRequiredService<Domain.Interfaces.IAppPaths>().RepositoriesRoot));
        // The run store and its index.
        services.AddSingleton<IRunStore, RunStore>();
        // Registered by concrete type only, so consumers must ask for `RunIndex` itself, and the
        // container fills its constructor.
        services.AddSingleton<RunIndex>();
        services.AddSingleton<IProjectRulesStore, ProjectRulesStore>();
        // The rules store is mandatory, but the logger may be null when logging is not configured.
        services.AddSingleton<RulesGate>(sp => new RulesGate(
            sp.GetRequiredService<IProjectRulesStore>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<RulesGate>>()));
        services.AddSingleton<RunMemoryStore>();
        services.AddSingleton<RunArtifactCollector>();
        // The model is optional here, so the editor is built with null when no `IHeadlessModel` is
        // registered.
        services.AddSingleton<IRuleEditor>(sp =>
            new ModelRuleEditor(sp.GetService<IHeadlessModel>()));
        // The issue tracker integration.
        services.AddSingleton<IIssueTrackerService, IssueTrackerService>();
        // Pull-request lookups and side effects.
        services.AddSingleton<RunPullRequests>(sp => new RunPullRequests(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<Domain.Interfaces.Git.IGitRemotes>(),
            sp.GetRequiredService<Domain.Interfaces.Git.IGitBranches>(),
            sp.GetService<IAutomationPaths>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<RunPullRequests>>()));
        // The RunPullRequests built above: one instance, also resolved as IRunPullRequests.
        services.AddSingleton<IRunPullRequests>(sp =>
            sp.GetRequiredService<RunPullRequests>());
        // The same instance, as IPinnedPullRequests.
        services.AddSingleton<IPinnedPullRequests>(sp =>
            sp.GetRequiredService<RunPullRequests>());
        services.AddSingleton<IRunWorkspace, RunWorkspaceService>();
        // The step actions a rule runs.
        services.AddSingleton<IRunAction, StandupCollectActivityAction>();
        // Each call appends rather than replaces; resolving all `IRunAction` services yields them
        // in registration order, while a single resolve returns the last one added, the Telegram
        // reopen action further down.
        services.AddSingleton<IRunAction, JiraAddCommentAction>();
        services.AddSingleton<IRunAction, JiraTransitionIssueAction>();
        services.AddSingleton<IRunAction, PrOpenAction>();
        services.AddSingleton<IRunAction, PrMergeAction>();
        services.AddSingleton<CursorStore>();
        services.AddSingleton<IAutomationSettings, AutomationSettings>();
        services.AddSingleton<AutomationTriggerCatalog>();
        // Time and file system are mandatory here; only the logger may be null.
        services.AddSingleton<TriggerBindingStore>(sp => new TriggerBindingStore(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<Domain.Interfaces.IFolderFileSystem>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerBindingStore>>()));
        // Returns the same `TriggerBindingStore` singleton, so pins and bindings share one
        // in-memory state.
        services.AddSingleton<IExternalRunPins>(sp =>
            sp.GetRequiredService<TriggerBindingStore>());
        // A prebuilt instance: the container does not create it and does not dispose it.
        services.AddSingleton<IExternalEffectGate>(NoServerExternalEffectGate.Instance);
        // Three probes are registered under one interface and are consumed as a collection, in
        // this order.
        services.AddSingleton<IExpectationProbe, JiraStatusProbe>();
        services.AddSingleton<IExpectationProbe, JiraCommentProbe>();
        services.AddSingleton<IExpectationProbe, PullRequestProbe>();
        // Builds on the run store; resolving the feed store therefore first creates `RunStore`.
        services.AddSingleton<IAgentFeedStore>(sp => new AgentFeedStore(
            sp.GetRequiredService<IRunStore>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<AgentFeedStore>>()));
        // The second constructor argument is always null in this registration.
        services.AddSingleton<RunSkillBundle>(sp =>
            new RunSkillBundle(sp.GetRequiredService<IAutomationPaths>(), null));
        // The scope factory lets this singleton open scopes on demand instead of holding scoped
        // services for the app's lifetime; the history reader may be null.
        services.AddSingleton<IHistoryDigestService>(sp => new HistoryDigestService(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<IAgentHistoryReader>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<HistoryDigestService>>()));
        // The chat channel, its topics and the run conversations held there.
        services.AddSingleton<ITelegramSettings, TelegramSettings>();
        services.AddSingleton<TelegramStateStore>();
        services.AddSingleton<TelegramSetupInbox>();
        services.AddSingleton<TelegramPollerStatusBoard>();
        services.AddSingleton<ITelegramTopics, TelegramTopics>();
        services.AddSingleton<ITelegramConnectionService, TelegramConnectionService>();
        services.AddSingleton<ITelegramChannel, TelegramChannel>();
        services.AddSingleton<TelegramRunConversation>();
        // Same instance as the concrete registration above, so code using `IRunConversation` and
        // the router see one conversation state.
        services.AddSingleton<IRunConversation>(sp =>
            sp.GetRequiredService<TelegramRunConversation>());
        // Like the rule editor, this classifier receives null when no model is registered.
        services.AddSingleton<ITelegramIntentClassifier>(sp =>
            new ModelIntentClassifier(sp.GetService<IHeadlessModel>()));
        // Unlike the stores above, the router takes `TimeProvider` as optional, along with the
        // inbox, ingress, classifier and transcriber, so any of these may arrive as null.
        services.AddSingleton<TelegramRouter>(sp => new TelegramRouter(
            sp.GetRequiredService<ITelegramChannel>(),
            sp.GetRequiredService<ITelegramTopics>(),
            sp.GetRequiredService<TelegramRunConversation>(),
            sp.GetRequiredService<IRunStore>(),
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetService<IRunInbox>(),
            sp.GetService<IAutomationIngress>(),
            sp.GetService<ITelegramIntentClassifier>(),
            sp.GetService<ISpeechTranscriber>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TelegramRouter>>()));
        // The router is also the update handler; both names resolve to the one instance.
        services.AddSingleton<ITelegramUpdateHandler>(sp =>
            sp.GetRequiredService<TelegramRouter>());
        // These four actions follow the Jira and pull-request actions in the `IRunAction`
        // sequence.
        services.AddSingleton<IRunAction, TelegramEnsureTopicAction>();
        services.AddSingleton<IRunAction, TelegramSendMessageAction>();
        services.AddSingleton<IRunAction, TelegramCloseTopicAction>();
        services.AddSingleton<IRunAction, TelegramReopenTopicAction>();
        services.AddSingleton<LocalElementStore>(sp => new LocalElementStore(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalElementStore>>()));
        // The catalog gets a delegate rather than a list, so actions are enumerated each time it
        // calls it, not when it is built; every call returns the same singleton actions.
        services.AddSingleton<IRunCapabilityCatalog>(sp => new RunCapabilityCatalog(
            () => sp.GetServices<IRunAction>(),
            sp.GetRequiredService<LocalElementStore>()));
        // Guided setup of new rules.
        services.AddSingleton<WorkflowSetupStore>(sp => new WorkflowSetupStore(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<Domain.Interfaces.IFolderFileSystem>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WorkflowSetupStore>>()));
        // TimeProvider and IWorkflowLibrary are required here, so resolving the session throws
        // unless both are registered elsewhere; the model, logger and effort setting may be null.
        // The workflow library the setup session and the library page save to and read from.
        services.AddSingleton<IWorkflowLibrary, WorkflowLibrary>();
        // The twelfth argument is always null here; resolving the session first builds the digest,
        // tracker, catalog, rules, element, library and setup stores it requires.
        services.AddSingleton<WorkflowSetupSession>(sp => new WorkflowSetupSession(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IHistoryDigestService>(),
            sp.GetRequiredService<IIssueTrackerService>(),
            sp.GetRequiredService<IRunCapabilityCatalog>(),
            sp.GetRequiredService<IProjectRulesStore>(),
            sp.GetRequiredService<LocalElementStore>(),
            sp.GetRequiredService<IWorkflowLibrary>(),
            sp.GetRequiredService<WorkflowSetupStore>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<IHeadlessModel>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WorkflowSetupSession>>(),
            null,
            sp.GetService<ISetupAnalyzerEffort>()));
        // A server delivery starts and stops its run through the one RunEngineHost the host
        // composition runs.
        services.AddSingleton<IExternalRunIngress>(sp => sp.GetRequiredService<RunEngineHost>());
        // Returning the input allows further registrations to be chained.
        return services;
    }
}

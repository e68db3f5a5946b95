/*
 * Fills a service collection with the automation's collaborators, which are the run stores, run
 * actions, expectation probes, the Telegram pipeline and the workflow setup session. None of them
 * is built here, since each factory runs on the first resolution. Dependencies taken with
 * GetRequiredService but not registered here, such as IAppPaths, TimeProvider, IFolderFileSystem
 * and IWorkflowLibrary, must come from the host, or the first resolution throws. Those taken with
 * GetService may arrive as null.
 */
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Setup;
using Zensavex.Application.Services.Automation.Telegram;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Registers the automation's collaborators. Everything is a singleton, because the stores and the
/// poller keep state in memory that several components must see at once.
/// </summary>
public static class AutomationServices
{
    /// <summary>
    /// Registers automation with its default storage roots.
    /// </summary>
    public static IServiceCollection AddAutomation(this IServiceCollection services)
    {
        // Throws ArgumentNullException before anything is registered, so a null collection leaves
        // no partial registration behind.
        ArgumentNullException.ThrowIfNull(services);

        // The factory defers reading IAppPaths until the first resolution, so the host may
        // register it after this call.
        services.AddSingleton<IAutomationPaths>(sp => new AutomationPaths(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<IRunStore, RunStore>();
        services.AddSingleton<RunIndex>();
        services.AddSingleton<IProjectRulesStore, ProjectRulesStore>();
        services.AddSingleton(sp => new RulesGate(sp.GetRequiredService<IProjectRulesStore>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<RulesGate>>()));
        services.AddSingleton<RunMemoryStore>();
        services.AddSingleton<RunArtifactCollector>();
        // GetService returns null when no headless model is registered, so the rule editor is
        // built with a null model in that case.
        services.AddSingleton<IRuleEditor>(sp => new ModelRuleEditor(sp.GetService<IHeadlessModel>()));
        services.AddSingleton<IIssueTrackerService, IssueTrackerService>();
        services.AddSingleton<IRunPullRequests, RunPullRequests>();
        services.AddSingleton<IRunWorkspace, RunWorkspaceService>();
        services.AddSingleton<IRunAction, JiraAddCommentAction>();
        services.AddSingleton<IRunAction, JiraTransitionIssueAction>();
        services.AddSingleton<IRunAction, PrOpenAction>();
        services.AddSingleton<IRunAction, PrMergeAction>();
        services.AddSingleton<CursorStore>();
        services.AddSingleton<IAutomationSettings, AutomationSettings>();
        services.AddSingleton<AutomationTriggerCatalog>();
        // Like the actions, all three probes stay registered, and GetServices<IExpectationProbe>
        // yields them in this order.
        services.AddSingleton<IExpectationProbe, JiraStatusProbe>();
        services.AddSingleton<IExpectationProbe, JiraCommentProbe>();
        services.AddSingleton<IExpectationProbe, PullRequestProbe>();
        services.AddSingleton<IAgentFeedStore>(sp => new AgentFeedStore(sp.GetRequiredService<IRunStore>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<AgentFeedStore>>()));
        services.AddSingleton(sp => new RunSkillBundle(sp.GetRequiredService<IAutomationPaths>()));
        // The scope factory lets this singleton open its own scopes to reach scoped services
        // without holding one scope for the app's lifetime.
        services.AddSingleton<IHistoryDigestService>(sp => new HistoryDigestService(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<IAgentHistoryReader>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<HistoryDigestService>>()));
        services.AddSingleton<ITelegramSettings, TelegramSettings>();
        services.AddSingleton<TelegramStateStore>();
        services.AddSingleton<TelegramSetupInbox>();
        services.AddSingleton<TelegramPollerStatusBoard>();
        services.AddSingleton<ITelegramTopics, TelegramTopics>();
        services.AddSingleton<ITelegramConnectionService, TelegramConnectionService>();
        services.AddSingleton<ITelegramChannel, TelegramChannel>();
        services.AddSingleton<TelegramRunConversation>();
        // Forwards to the concrete singleton, so IRunConversation and the router's
        // TelegramRunConversation are one instance. AddSingleton<IRunConversation,
        // TelegramRunConversation> would instead create a second instance with separate state.
        services.AddSingleton<IRunConversation>(sp => sp.GetRequiredService<TelegramRunConversation>());
        services.AddSingleton<ITelegramIntentClassifier>(sp => new ModelIntentClassifier(sp.GetService<IHeadlessModel>()));
        // The router takes the concrete TelegramRunConversation and pulls the inbox, ingress,
        // classifier, transcriber, clock and logger with GetService. Any of these may be null when
        // the host registers none.
        services.AddSingleton(sp => new TelegramRouter(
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
        // Forwards to the same router instance, so the update handler and the router share state.
        services.AddSingleton<ITelegramUpdateHandler>(sp => sp.GetRequiredService<TelegramRouter>());
        services.AddSingleton<IRunAction, TelegramEnsureTopicAction>();
        services.AddSingleton<IRunAction, TelegramSendMessageAction>();
        services.AddSingleton<IRunAction, TelegramCloseTopicAction>();
        services.AddSingleton<IRunAction, TelegramReopenTopicAction>();
        services.AddSingleton(sp => new LocalElementStore(sp.GetRequiredService<IAutomationPaths>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<LocalElementStore>>()));
        // The catalog gets a delegate instead of a list, so the actions are enumerated when the
        // delegate is called. Actions registered after this method, but before the provider is
        // built, are included too.
        services.AddSingleton<IRunCapabilityCatalog>(sp => new RunCapabilityCatalog(
            () => sp.GetServices<IRunAction>(),
            sp.GetRequiredService<LocalElementStore>()));
        services.AddSingleton(sp => new WorkflowSetupStore(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<IFolderFileSystem>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WorkflowSetupStore>>()));
        services.AddSingleton(sp => new WorkflowSetupSession(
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
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WorkflowSetupSession>>()));
        // Returns the same collection so calls can be chained.
        return services;
    }
}

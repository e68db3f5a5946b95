/*
 * Builds the run engine's host services from a dependency injection container. Core stores, gates
 * and settings come from GetRequiredService, so resolution fails when any is unregistered. The
 * rest come from GetService and stay null when absent. Actions and probes collect every registered
 * implementation. Two optional services are wrapped as delegates instead of being passed through.
 */
using System;
using System.Threading.Tasks;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Automation;

/// <summary>Resolves the App-owned seams out of the service container, optional when the app does not supply them.</summary>
internal static class AutomationEngineServices
{
    public static RunEngineHostServices From(IServiceProvider sp)
    {
        // A null provider fails here, before any service is resolved.
        ArgumentNullException.ThrowIfNull(sp);
        // Resolved once so its Find method can be handed on as the FindAction delegate, which
        // stays null when no LocalElementActions is registered.
        var actions = sp.GetService<LocalElementActions>();
        // Kept for the Language delegate below, which awaits ReadAsync on every call, so the
        // engine gets the current language rather than a value fixed at construction.
        var telegram = sp.GetService<Zensavex.Application.Services.Automation.Telegram.ITelegramSettings>();
        // Actions and Probes become empty arrays, not null, when nothing is registered.
        return new RunEngineHostServices
        {
            Store = sp.GetRequiredService<IRunStore>(),
            Index = sp.GetRequiredService<RunIndex>(),
            Rules = sp.GetRequiredService<RulesGate>(),
            Cursors = sp.GetRequiredService<CursorStore>(),
            Triggers = sp.GetRequiredService<AutomationTriggerCatalog>(),
            Settings = sp.GetRequiredService<IAutomationSettings>(),
            Time = sp.GetRequiredService<TimeProvider>(),

            // Optional, so an embedding that registers none of these seams still runs.
            Tracker = sp.GetService<Zensavex.Application.Services.Automation.Integrations.IIssueTrackerService>(),
            PullRequests = sp.GetService<IRunPullRequests>(),
            Agents = sp.GetService<IAgentStepRunner>(),
            VerbObserver = sp.GetService<IAgentVerbObserver>(),
            Workspaces = sp.GetService<IRunWorkspace>(),
            Conversation = sp.GetService<IRunConversation>(),
            Actions = [.. sp.GetServices<IRunAction>()],
            FindAction = actions is null ? null : actions.Find,
            Probes = [.. sp.GetServices<IExpectationProbe>()],
            Model = sp.GetService<Zensavex.Application.Services.Automation.Model.IHeadlessModel>(),
            RuleEditor = sp.GetService<IRuleEditor>(),
            Memory = sp.GetService<RunMemoryStore>(),
            Artifacts = sp.GetService<RunArtifactCollector>(),
            Skills = sp.GetService<RunSkillBundle>(),
            Habits = sp.GetService<IProjectRulesStore>(),
            Library = sp.GetService<Zensavex.Application.Services.Automation.IWorkflowLibrary>(),
            Language = telegram is null ? null : async ct => (await telegram.ReadAsync(ct).ConfigureAwait(false)).Language,
            Loggers = sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
        };
    }
}

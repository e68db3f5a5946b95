using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Builds the engine's capabilities from the live, mutable service set the rest of the
/// application shares, so a run and the UI observe one store, one budget and one clock.
/// Read at run time, never held, so a workspace switch cannot bind a parked run to a
/// store the foreground has replaced.
/// </summary>
internal static class AutomationEngineServices
{
    public static RunEngineHostServices From(IServiceProvider sp)
    {
        ArgumentNullException.ThrowIfNull(sp);

        // Optional services are read with GetService, so an absent one leaves its capability null
        // rather than failing the build; only the store, index, rules, cursors, triggers, settings
        // and clock are required.
        var actions = sp.GetService<LocalElementActions>();
        var telegram = sp.GetService<ITelegramSettings>();

        // Every call reads the provider afresh and keeps nothing, so two calls after a workspace
        // switch can return different stores.
        return new RunEngineHostServices
        {
            Store      = sp.GetRequiredService<IRunStore>(),
            Index      = sp.GetRequiredService<RunIndex>(),
            Rules      = sp.GetRequiredService<RulesGate>(),
            Cursors    = sp.GetRequiredService<CursorStore>(),
            Triggers   = sp.GetRequiredService<AutomationTriggerCatalog>(),
            Actions    = [.. sp.GetServices<IRunAction>()],
            FindAction = actions is null ? null : actions.Find,
            Probes     = [.. sp.GetServices<IExpectationProbe>()],
            Settings   = sp.GetRequiredService<IAutomationSettings>(),
            Time       = sp.GetRequiredService<TimeProvider>(),
            Model      = sp.GetService<IHeadlessModel>(),
            Tracker      = sp.GetService<IIssueTrackerService>(),
            PullRequests = sp.GetService<IRunPullRequests>(),
            Agents       = sp.GetService<IAgentStepRunner>(),
            VerbObserver = sp.GetService<IAgentVerbObserver>(),
            Workspaces   = sp.GetService<IRunWorkspace>(),
            RuleEditor = sp.GetService<IRuleEditor>(),
            Conversation = sp.GetService<IRunConversation>(),
            Memory     = sp.GetService<RunMemoryStore>(),
            Artifacts  = sp.GetService<RunArtifactCollector>(),
            Skills     = sp.GetService<RunSkillBundle>(),
            ExternalRuns = sp.GetService<IExternalRunLedger>(),
            ExternalEffects = sp.GetService<IExternalEffectGate>(),
            Pins = sp.GetService<IExternalRunPins>(),
            Habits = sp.GetService<IProjectRulesStore>(),
            Library = sp.GetService<IWorkflowLibrary>(),
            // The interface names the runtime's timeout, its exit code and the claim a
            // run would record. Her language never reaches any of those, and a
            // notification cell is frozen into the blueprint, so this is where it is
            // read, the same as the model.
            Language = telegram is null
                ? null
                : async ct => (await telegram.ReadAsync(ct).ConfigureAwait(false)).Language,
            Loggers = sp.GetService<ILoggerFactory>(),
        };
    }
}

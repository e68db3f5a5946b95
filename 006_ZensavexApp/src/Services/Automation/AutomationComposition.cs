/*
 * Registers the automation engine's desktop-side implementations as singletons. Two concrete
 * classes are registered once each and then forwarded to several interfaces through factories that
 * resolve that one registration, so all those interfaces share a single instance; the engine host
 * is also run by the generic host as a hosted service.
 */
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Setup;
using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>Registers the app's automation services.</summary>
public static class AutomationComposition
{
    /// <summary>Registers the agent-process, speech, and feed implementations over the GUI-independent automation engine, and runs the engine as a hosted service.</summary>
    public static IServiceCollection AddZensavexAutomationHost(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IHeadlessModel, AgentCliHeadlessModel>();
        services.AddSingleton<IAgentHistoryReader, AgentHistoryReader>();
        // The gateway is passed as a delegate, so IRunAgentGateway is looked up only when the
        // runner calls it, not while the runner is built, and GetService yields null if nothing is
        // registered.
        services.AddSingleton(sp => new HeadlessAgentStepRunner(sp.GetRequiredService<IRunStore>(), sp.GetRequiredService<IAgentFeedStore>(), sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<IServiceScopeFactory>(), () => sp.GetService<IRunAgentGateway>(), sp.GetService<ILogger<HeadlessAgentStepRunner>>()));
        // Forwarding to the concrete registration keeps step running and verb observation on one
        // runner instance.
        services.AddSingleton<IAgentStepRunner>(sp => sp.GetRequiredService<HeadlessAgentStepRunner>());
        services.AddSingleton<IAgentVerbObserver>(sp => sp.GetRequiredService<HeadlessAgentStepRunner>());
        services.AddSingleton<ISpeechTranscriber, WhisperCliTranscriber>();
        services.AddSingleton<AgentFeedWindows>();
        services.AddSingleton<ILocalElementRunner, LocalElementProcessRunner>();
        services.AddSingleton<LocalElementActions>(sp => new LocalElementActions(sp.GetRequiredService<LocalElementStore>(), sp.GetRequiredService<ILocalElementRunner>()));
        services.AddSingleton(sp => new RunEngineHost(
            AutomationEngineServices.From(sp)));
        // Each interface below resolves the same RunEngineHost, so callers reach the instance the
        // host starts and stops.
        services.AddSingleton<IAutomationIngress>(sp => sp.GetRequiredService<RunEngineHost>());
        services.AddSingleton<IRunInbox>(sp => sp.GetRequiredService<RunEngineHost>());
        services.AddSingleton<IRunAgentGateway>(sp => sp.GetRequiredService<RunEngineHost>());
        services.AddSingleton<IWorkflowRunQuery>(sp => sp.GetRequiredService<RunEngineHost>());
        services.AddSingleton<IWorkflowRunNotifier>(sp => sp.GetRequiredService<RunEngineHost>());
        services.AddHostedService(sp => sp.GetRequiredService<RunEngineHost>());

        return services;
    }
}

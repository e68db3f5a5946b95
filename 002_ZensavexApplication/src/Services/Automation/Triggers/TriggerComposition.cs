/*
 * Registers, as singletons built by factories, the services that take in trigger deliveries, keep
 * their receipts and callback obligations, gate external effects and send callbacks. Several
 * registrations forward to one concrete singleton, so the obligation store, preflight gate,
 * dispatcher and poller are each one shared instance however they are asked for. The dispatcher
 * and poller are also hosted services and run in the background once the host starts. Services
 * fetched with GetService are optional and may be null; those fetched with GetRequiredService must
 * be registered elsewhere, or resolving the factory fails.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Registers the trigger receiver's services: the receipt and obligation stores, the preflight gate,
/// the delivery receiver and poller, and the callback dispatcher.
/// </summary>
public static class TriggerComposition
{
    /// <summary>
    /// Registers the trigger receiver and its poller.
    /// </summary>
    public static IServiceCollection AddZensavexTriggerReceiver(this IServiceCollection services)
    {
        // A null collection fails at once, before any registration is added.
        ArgumentNullException.ThrowIfNull(services);

        // The factory runs only when the store is first resolved; after that, every consumer gets
        // the same instance.
        services.AddSingleton(sp => new TriggerReceiptStore(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<IFolderFileSystem>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerReceiptStore>>()));

        // The obligation store, also exposed as the external run ledger.
        services.AddSingleton(sp => new TriggerCallbackObligations(
            sp.GetRequiredService<IAutomationPaths>(),
            sp.GetRequiredService<IFolderFileSystem>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerCallbackObligations>>()));

        // Forwards to the registration above, so the ledger and the obligation store are one
        // object with one shared state, not two copies.
        services.AddSingleton<IExternalRunLedger>(sp => sp.GetRequiredService<TriggerCallbackObligations>());

        // One instance with default settings, shared by every service that resolves it.
        services.AddSingleton(new TriggerReceiverOptions());

        // Ownership of the session, read from the account store when there is one.
        services.AddSingleton(sp => TriggerSessionOwnership.For(
            sp.GetService<ZensavexServerAccountStore>()));

        // The preflight gate; a revoked effect stops its run.
        services.AddSingleton(sp =>
        {
            // The preflight also holds the obligation store, the same instance the dispatcher and
            // receiver use.
            var preflight = new TriggerPreflight(
                sp.GetRequiredService<IZensavexServerConnection>(),
                sp.GetRequiredService<TriggerCallbackObligations>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerPreflight>>());

            // May be null when logging is not registered, hence the null-conditional calls below.
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerPreflight>>();
            // The handler returns at once and discards the Task.Run task, so the run is stopped in
            // the background. IExternalRunIngress is resolved only when a revocation happens, not
            // when the preflight is built.
            preflight.Revoked += (run, reason) => _ = Task.Run(async () =>
            {
                // The catch keeps a failed stop from escaping into the background task, where
                // nothing would observe it.
                try
                {
                    // A non-null result is the reason the stop was refused.
                    var refusal = await sp.GetRequiredService<IExternalRunIngress>()
                        .StopExternalRunAsync(run.Id, "external.revoked: " + reason, default)
                        .ConfigureAwait(false);
                    // Null means the run was stopped, and nothing is logged.
                    if (refusal is not null)
                        logger?.LogInformation(
                            "Run {RunId} was not stopped after its effect was refused: {Refusal}",
                            run.Id, refusal);
                }
                catch (Exception ex)
                {
                    // The stop is not retried; the failure is only logged.
                    logger?.LogWarning(ex, "Run {RunId} could not be stopped after its effect was refused", run.Id);
                }
            });
            // The Revoked handler is attached before the instance is returned, so no consumer sees
            // a preflight without it.
            return preflight;
        });
        // The effect gate is the same preflight instance, so its Revoked handler applies to checks
        // made through this interface too.
        services.AddSingleton<IExternalEffectGate>(sp => sp.GetRequiredService<TriggerPreflight>());

        services.AddSingleton<IWebhookTriggerService>(sp => new WebhookTriggerService(
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<IZensavexServerSecretStore>(),
            sp.GetRequiredService<TriggerBindingStore>(),
            sp.GetRequiredService<RulesGate>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<WebhookTriggerService>>(),
            sp.GetRequiredService<TriggerReceiptStore>()));

        services.AddSingleton(sp => new TriggerDeliveryReceiver(
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<TriggerReceiptStore>(),
            sp.GetRequiredService<TriggerCallbackObligations>(),
            sp.GetRequiredService<TriggerBindingStore>(),
            sp.GetRequiredService<IRunStore>(),
            sp.GetRequiredService<AutomationTriggerCatalog>(),
            sp.GetRequiredService<IAutomationSettings>(),
            sp.GetRequiredService<IExternalRunIngress>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<TriggerReceiverOptions>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerDeliveryReceiver>>(),
            sp.GetService<IReplyExtractor>(),
            sp.GetRequiredService<TriggerSessionOwnership>()));

        // Called as a plain static method, not as an extension. The dispatcher below requires an
        // IWebhookCallbackClient when it is resolved.
        Zensavex.Integrations.DependencyInjection.AddWebhookCallbackClient(services);

        services.AddSingleton<TriggerCallbackOptions>(new TriggerCallbackOptions());
        // TriggerCallbackSecrets is built inline and not registered, so only this dispatcher holds
        // it.
        services.AddSingleton(sp => new TriggerCallbackDispatcher(
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<TriggerCallbackObligations>(),
            sp.GetRequiredService<TriggerReceiptStore>(),
            sp.GetRequiredService<IRunStore>(),
            sp.GetRequiredService<TriggerPreflight>(),
            new TriggerCallbackSecrets(
                sp.GetRequiredService<IZensavexServerSecretStore>(),
                sp.GetRequiredService<TimeProvider>()),
            sp.GetRequiredService<IWebhookCallbackClient>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<TriggerCallbackOptions>(),
            sp.GetService<IReplyExtractor>(),
            sp.GetService<IDesktopNotifier>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerCallbackDispatcher>>(),
            sp.GetRequiredService<TriggerSessionOwnership>()));
        // The hosted service resolves the singleton, so the running dispatcher is the one that
        // TriggerRunActivity receives.
        services.AddHostedService(sp => sp.GetRequiredService<TriggerCallbackDispatcher>());

        // Run activity is given the dispatcher instance itself, not a copy, so anything it passes
        // on reaches the running dispatcher.
        services.AddSingleton<ITriggerRunActivity>(sp => new TriggerRunActivity(
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<TriggerCallbackObligations>(),
            sp.GetRequiredService<TriggerCallbackDispatcher>(),
            sp.GetRequiredService<TimeProvider>()));

        // What a sign-out affects, worked out from the binding and obligation stores.
        services.AddSingleton<IZensavexAccountSignOutFacts>(sp => new TriggerSignOutFacts(
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<TriggerBindingStore>(),
            sp.GetRequiredService<TriggerCallbackObligations>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerSignOutFacts>>()));

        // The poller is registered unconditionally and runs as a hosted service.
        services.AddSingleton(sp => new TriggerDeliveryPoller(
            sp.GetRequiredService<TriggerDeliveryReceiver>(),
            sp.GetRequiredService<IZensavexServerConnection>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TriggerDeliveryPoller>>()));
        // Hosted services start in the order they are registered, so the dispatcher is started
        // before this poller.
        services.AddHostedService(sp => sp.GetRequiredService<TriggerDeliveryPoller>());

        // Returns the same collection so that further calls can be chained.
        return services;
    }

}

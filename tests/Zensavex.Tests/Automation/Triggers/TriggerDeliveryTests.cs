using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Triggers;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations.Credentials;
using Zensavex.Stubs.ZensavexServer;
using Zensavex.Tests.Automation.Runs;

namespace Zensavex.Tests.Automation.Triggers;

/// <summary>
/// A webhook delivery from the stand-in Zensavex server on 127.0.0.1, claimed by the trigger delivery receiver through
/// its poller, as the program runs them over a signed-in account with a confirmed device key.
/// </summary>
public sealed class TriggerDeliveryTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-triggers-").FullName;
    private StandInServer _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IAppPaths>(new Paths(_root));
        services.AddSingleton<IFolderFileSystem, FolderFileSystem>();
        services.AddSingleton<IFilesystemOpener, Browser>();
        services.AddSingleton<ICredentialStore>(new FileCredentialStore(Path.Combine(_root, "credentials")));
        ZensavexServerComposition.AddZensavexServerAccount(services, "1.4.2", allowLoopbackHttp: true,
            new ZensavexAccountOptions(AllowCustomServer: true, "account.json"));
        _services = services.BuildServiceProvider();

        var account = _services.GetRequiredService<ZensavexServerAccountService>();
        Assert.Null(await account.BeginSignInAsync(ZensavexSignInTarget.Address(_server.Origin)));
        await account.LastSignIn!.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Null(await account.SetUpDeviceKeyAsync());
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_delivery_claimed_from_the_server_starts_the_bound_workflows_run_and_its_outcome_is_sent()
    {
        var connection = _services.GetRequiredService<IZensavexServerConnection>();
        var signedIn = connection.Standing.SignedIn!;
        // The trigger is made at the server; an outside service then posts to its webhook URL.
        var created = await connection.SendAsync("POST", "triggers", "{}");
        var trigger = JsonNode.Parse(created.Body!)!;
        var triggerId = trigger["triggerId"]!.GetValue<string>();
        using (var sender = new HttpClient())
        {
            using var posted = await sender.PostAsync(trigger["url"]!.GetValue<string>(),
                new StringContent("""{"size": 12}"""));
            Assert.True(posted.IsSuccessStatusCode);
        }

        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("hook", $$$"""
            schemaVersion: 2
            name: On webhook
            nodes:
              T1:
                type: trigger
                event: zensavex.webhook
                connection: {{{triggerId}}}
                next: X1
              X1:
                type: action
                uses: test.measure
                with:
                  size: "{{ trigger.size }}"
                next: DONE
              DONE:
                type: end
                status: completed
            """);
        var files = new FolderFileSystem();
        var obligations = new TriggerCallbackObligations(harness.Paths, files, TimeProvider.System);
        var action = new MeasureAction();
        // Effects of a delivery's run are asked of the server first, as the program's preflight gate does.
        await harness.StartAsync(actions: [action], externalRuns: obligations,
            externalEffects: new TriggerPreflight(connection, obligations, TimeProvider.System));
        var bindings = new TriggerBindingStore(harness.Paths, files, TimeProvider.System);
        bindings.Bind(signedIn.Issuer, signedIn.AccountId, triggerId, "hook", "T1");

        var receiver = new TriggerDeliveryReceiver(connection, new TriggerReceiptStore(harness.Paths, files, TimeProvider.System),
            obligations, bindings, harness.Store, new AutomationTriggerCatalog(new WorkflowLibrary(harness.Paths)),
            new AutoSettings(), harness.Host, TimeProvider.System);
        using var poller = new TriggerDeliveryPoller(receiver, connection, TimeProvider.System);
        await poller.StartAsync(CancellationToken.None);
        try
        {
            var outcome = await UntilAsync(() => _server.Steps.FirstOrDefault(s => s.Step == "outcome"));
            var (deliveryId, _, body) = outcome;
            Assert.Equal("succeeded", JsonNode.Parse(body)!["outcome"]!.GetValue<string>());

            var obligation = obligations.Read(signedIn.Issuer, signedIn.AccountId, deliveryId)!;
            // The accept named the run the delivery started; that run took the delivery's payload and ended well.
            var accept = _server.Steps.Single(s => s.DeliveryId == deliveryId && s.Step == "accept");
            Assert.Equal(obligation.RunId, JsonNode.Parse(accept.Body)!["runRef"]!.GetValue<string>());
            Assert.Equal(TriggerRunOutcome.Succeeded, obligation.Outcome);
            Assert.Equal(12d, action.Seen);
            Assert.NotNull(obligation.OutcomeReportedAt);
        }
        finally
        {
            await poller.StopAsync(CancellationToken.None);
        }
    }

    private static async Task<T> UntilAsync<T>(Func<T?> probe)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until)
        {
            if (probe() is { } found && !EqualityComparer<T>.Default.Equals(found, default!))
                return found;
            await Task.Delay(50);
        }
        throw new TimeoutException("The delivery did not get there.");
    }

    private sealed class AutoSettings : IAutomationSettings
    {
        public Task<WorkflowStartPolicy> StartPolicyAsync(string workflowId, CancellationToken ct) =>
            Task.FromResult(WorkflowStartPolicy.Auto);

        public Task<bool> IsEnabledAsync(CancellationToken ct) => Task.FromResult(true);
    }

    /// <summary>An action the workflow names by <c>uses</c>: it reads the size the delivery carried.</summary>
    private sealed class MeasureAction : IRunAction
    {
        public double? Seen { get; private set; }

        public string Uses => "test.measure";

        public RunActionInfo Info { get; } = new("test.measure", "Measure", ImmutableArray.Create("size"));

        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
        {
            Seen = request.With["size"] is RunNumber n ? n.Value : null;
            return Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(Seen > 10))));
        }

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }

    private sealed class Paths(string root) : IAppPaths
    {
        public string DataRoot => root;
        public string ArtifactsRoot => Path.Combine(root, "artifacts");
        public string RepositoriesRoot => Path.Combine(root, "repositories");
        public string EditorProxyPath => Path.Combine(root, "editor");
    }

    /// <summary>The browser: follows the authorization URL's redirect back to the loopback listener.</summary>
    private sealed class Browser : IFilesystemOpener
    {
        public Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenPrivacySettingsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
        {
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                using var _ = await http.GetAsync(url);
            });
            return Task.CompletedTask;
        }
    }
}

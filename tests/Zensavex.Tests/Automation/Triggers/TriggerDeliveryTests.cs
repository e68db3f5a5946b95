/*
 * Runs webhook triggers end to end against a local StandInServer and a signed-in account with a
 * confirmed device key, which InitializeAsync sets up before each test. The first test creates a
 * trigger at the server, posts a payload to its URL, binds the trigger to a workflow, and wires a
 * receiver, its poller and a callback dispatcher around one shared obligations store. It then
 * waits on three separate signs: the server recording an outcome step, the local obligation
 * recording that the outcome was reported, and a signed answer arriving at a local https endpoint.
 * The second test creates a webhook through WebhookTriggerService, checks the binding, secret and
 * state it leaves, and checks that deleting it clears them at the server and locally.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
using Zensavex.Integrations.Webhooks;
using Zensavex.Stubs.ZensavexServer;
using Zensavex.Tests.Application;
using Zensavex.Tests.Automation.Runs;
using Zensavex.Tests.Diagnostics;
using Zensavex.Tests.Persistence;

namespace Zensavex.Tests.Automation.Triggers;

/// <summary>
/// A webhook delivery from the stand-in Zensavex server on 127.0.0.1, claimed by the trigger delivery receiver through
/// its poller, as the program runs them over a signed-in account with a confirmed device key.
/// </summary>
public sealed class TriggerDeliveryTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp folder; DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-triggers-").FullName;
    private StandInServer _server = null!;
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        // The server starts first because sign-in talks to it; the device key is set up only after
        // sign-in, and null means it succeeded.
        _server = await StandInServer.StartAsync();
        _services = ZensavexSignInTests.ComposeAccount(_root);

        var account = await ZensavexSignInTests.SignInAsync(_services, _server);
        Assert.Null(await account.SetUpDeviceKeyAsync());
    }

    public async Task DisposeAsync()
    {
        // Services are disposed before the server they talk to stops, and the folder goes last
        // once nothing holds files in it.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_delivery_claimed_from_the_server_starts_the_bound_workflows_run_and_its_callback_is_sent()
    {
        var connection = _services.GetRequiredService<IZensavexServerConnection>();
        var signedIn = connection.Standing.SignedIn!;
        // The trigger is made at the server; an outside service then posts to its webhook URL.
        var created = await connection.SendAsync("POST", "triggers", "{}");
        var trigger = JsonNode.Parse(created.Body!)!;
        var triggerId = trigger["triggerId"]!.GetValue<string>();
        using (var outside = new HttpClient())
        {
            // The payload is posted before any local receiver runs, so the delivery has to wait at
            // the server until the poller claims it.
            using var posted = await outside.PostAsync(trigger["url"]!.GetValue<string>(),
                new StringContent("""{"size": 12}"""));
            Assert.True(posted.IsSuccessStatusCode);
        }

        // The sender's own endpoint, where the trigger's answers go (https on 127.0.0.1, its network private).
        using var sender = new AnswerEndpoint();
        // A random 32-byte secret stored under the key built from issuer, account and trigger id;
        // the dispatcher reads it through TriggerCallbackSecrets and the last check signs with it
        // again.
        var secret = "whsec_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var secretStore = _services.GetRequiredService<IZensavexServerSecretStore>();
        await secretStore.SetAsync(WebhookTriggerService.CallbackSecretKey(signedIn.Issuer, signedIn.AccountId, triggerId),
            secret, CancellationToken.None);

        await using var harness = new RunEngineHarness();
        // With three dollar signs only triple braces interpolate, so {{ trigger.size }} stays
        // literal for the run engine while the trigger id and endpoint origin are filled in;
        // replies may go only under /hooks/ on that origin.
        harness.AddWorkflow("hook", $$$"""
            schemaVersion: 2
            name: On webhook
            nodes:
              T1:
                type: trigger
                event: zensavex.webhook
                connection: {{{triggerId}}}
                reply:
                  defaultUrl: {{{sender.Origin}}}/hooks/answer
                  destinations:
                    - origin: {{{sender.Origin}}}
                      pathPrefix: /hooks/
                      network: private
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
        // One file system and one obligations store are shared by the engine, preflight, receiver
        // and dispatcher, so each sees the records the others write.
        var files = new FolderFileSystem();
        var obligations = new TriggerCallbackObligations(harness.Paths, files, TimeProvider.System);
        var action = new MeasureAction();
        // Effects of a delivery's run are asked of the server first, as the program's preflight gate does.
        await harness.StartAsync(actions: [action], externalRuns: obligations,
            externalEffects: new TriggerPreflight(connection, obligations, TimeProvider.System));
        // Maps this account's trigger to workflow "hook" at node T1; the receiver looks it up to
        // know which run a delivery starts.
        var bindings = new TriggerBindingStore(harness.Paths, files, TimeProvider.System);
        bindings.Bind(signedIn.Issuer, signedIn.AccountId, triggerId, "hook", "T1");

        // AutoSettings lets the bound workflow start without asking; the receiver starts runs
        // through the harness host.
        var receiver = new TriggerDeliveryReceiver(connection, new TriggerReceiptStore(harness.Paths, files, TimeProvider.System),
            obligations, bindings, harness.Store, new AutomationTriggerCatalog(new WorkflowLibrary(harness.Paths)),
            new AutoSettings(), harness.Host, TimeProvider.System);
        using var poller = new TriggerDeliveryPoller(receiver, connection, TimeProvider.System);
        // The second handler accepts a server certificate only when its hash equals the endpoint's
        // own self-signed certificate.
        var client = new WebhookCallbackClient(new SocketsHttpHandler(), new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate?.GetCertHashString() == sender.Certificate.GetCertHashString() },
        });
        using var dispatcher = new TriggerCallbackDispatcher(connection, obligations,
            new TriggerReceiptStore(harness.Paths, files, TimeProvider.System), harness.Store,
            new TriggerPreflight(connection, obligations, TimeProvider.System),
            new TriggerCallbackSecrets(secretStore, TimeProvider.System), client, TimeProvider.System,
            new TriggerCallbackOptions(), null, null, null, TriggerSessionOwnership.Release);
        await dispatcher.StartAsync(CancellationToken.None);
        // Both background services are stopped in the finally block, even when an assertion fails.
        await poller.StartAsync(CancellationToken.None);
        try
        {
            // UntilAsync keeps polling while no outcome step is recorded; the step deconstructs
            // into delivery id, a skipped part, and body.
            var outcome = await UntilAsync(() => _server.Steps.FirstOrDefault(s => s.Step == "outcome"));
            var (deliveryId, _, body) = outcome;
            Assert.Equal("succeeded", JsonNode.Parse(body)!["outcome"]!.GetValue<string>());

            // The server saw the outcome before the receiver records that it was reported.
            var obligation = await UntilAsync(() => obligations.Read(signedIn.Issuer, signedIn.AccountId, deliveryId)
                is { OutcomeReportedAt: not null } reported ? reported : null);
            // The accept named the run the delivery started; that run took the delivery's payload and ended well.
            var accept = _server.Steps.Single(s => s.DeliveryId == deliveryId && s.Step == "accept");
            // The accept step named, as runRef, the same run the local obligation recorded for
            // this delivery.
            Assert.Equal(obligation.RunId, JsonNode.Parse(accept.Body)!["runRef"]!.GetValue<string>());
            Assert.Equal(TriggerRunOutcome.Succeeded, obligation.Outcome);
            // 12 shows the payload's size reached the action as a RunNumber through the {{
            // trigger.size }} template.
            Assert.Equal(12d, action.Seen);
            Assert.NotNull(obligation.OutcomeReportedAt);

            // The answer went to the sender, signed with the trigger's callback secret.
            var (headers, answer) = await sender.Received.Task.WaitAsync(TimeSpan.FromSeconds(20));
            var data = JsonNode.Parse(answer)!;
            Assert.Equal("zensavex.run.completed", data["type"]!.GetValue<string>());
            Assert.Equal(deliveryId, data["data"]!["deliveryId"]!.GetValue<string>());
            // The signature is computed again from the secret, delivery id, the timestamp header
            // and the raw body bytes, and must equal the header sent.
            Assert.Equal(TriggerCallbackMessage.Signature([secret], deliveryId, long.Parse(headers["webhook-timestamp"]),
                System.Text.Encoding.UTF8.GetBytes(answer)), headers["webhook-signature"]);
        }
        finally
        {
            await poller.StopAsync(CancellationToken.None);
            await dispatcher.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task A_webhook_created_through_the_service_is_bound_and_deleting_it_removes_it_at_the_server_and_here()
    {
        var connection = _services.GetRequiredService<IZensavexServerConnection>();
        var signedIn = connection.Standing.SignedIn!;
        var secretStore = _services.GetRequiredService<IZensavexServerSecretStore>();
        // The repository the payloads land at, and the provider account that can push to it.
        await using var store = await PersistenceStore.InitializedAsync();
        var repository = new Zensavex.Domain.Entities.Repository
        {
            CanonicalPath = "/work/app", GitDir = "/work/app/.git", Fingerprint = "root-app", DefaultBranch = "main",
            RemotesJson = "[{\"Name\":\"origin\",\"FetchUrl\":\"https://example.invalid/acme/app.git\",\"PushUrl\":\"https://example.invalid/acme/app.git\"}]",
        };
        await using (var scope = store.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<Zensavex.Persistence.ZensavexDbContext>();
            db.Repositories.Add(repository);
            db.IntegrationAccounts.Add(new Zensavex.Domain.Entities.IntegrationAccount
            {
                Provider = Zensavex.Domain.Enums.ProviderKind.GitHub, DisplayName = "Me", BaseUrl = "https://example.invalid", UserExternalId = "u1",
            });
            await db.SaveChangesAsync();
        }

        await using var harness = new RunEngineHarness();
        var files = new FolderFileSystem();
        var bindings = new TriggerBindingStore(harness.Paths, files, TimeProvider.System);
        var service = new WebhookTriggerService(connection, secretStore, bindings,
            new RulesGate(new ProjectRulesStore(harness.Paths, files, TimeProvider.System, Microsoft.Extensions.Logging.Abstractions.NullLogger<ProjectRulesStore>.Instance)),
            store.Services.GetRequiredService<IServiceScopeFactory>(), TimeProvider.System, null,
            new TriggerReceiptStore(harness.Paths, files, TimeProvider.System));

        // Created for workflow "hook" at node T1 on the stored repository's id and main; a null
        // Refusal means it went through.
        var created = await service.CreateAsync(new WebhookSetupRequest("hook", "T1", repository.Id, "main", true, false), default);
        Assert.Null(created.Refusal);
        var secrets = created.Secrets!;
        Assert.Contains(secrets.TriggerId, _server.TriggerIds);
        var binding = bindings.Find(signedIn.Issuer, signedIn.AccountId, secrets.TriggerId)!;
        // The binding's push target matches the owner and name in the origin remote URL.
        Assert.Equal("acme/app", binding.Push.ProviderRepository);
        Assert.Equal(secrets.CallbackSecret, await secretStore.GetAsync(
            WebhookTriggerService.CallbackSecretKey(signedIn.Issuer, signedIn.AccountId, secrets.TriggerId)));
        // The workflow's trigger names the webhook by the connection the editor writes.
        var state = await service.GetAsync("hook", "T1", secrets.Connection, default);
        Assert.Equal((secrets.TriggerId, secrets.Url), (state.TriggerId, state.Url));

        // Deleting must clear all three places: the server's trigger list, the local binding and
        // the stored callback secret.
        Assert.True((await service.DeleteAsync(secrets.TriggerId, default)).Succeeded);
        Assert.DoesNotContain(secrets.TriggerId, _server.TriggerIds);
        Assert.Null(bindings.Find(signedIn.Issuer, signedIn.AccountId, secrets.TriggerId));
        Assert.Null(await secretStore.GetAsync(
            WebhookTriggerService.CallbackSecretKey(signedIn.Issuer, signedIn.AccountId, secrets.TriggerId)));
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 seconds; a result counts only when it is non-null and not the
    /// type's default, and TimeoutException ends the wait.
    /// </summary>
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

    /// <summary>One https endpoint on 127.0.0.1 with a certificate of its own: takes one POST and answers 202.</summary>
    private sealed class AnswerEndpoint : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, read back when the origin is built.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public AnswerEndpoint()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Reloading from PKCS#12 gives a certificate that carries its private key, which
            // SslStream needs to act as server.
            Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            _listener.Start();
            Origin = "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Serving runs in the background and handles exactly one connection; its result
            // arrives through Received.
            _ = Task.Run(ServeAsync);
        }

        public string Origin { get; }

        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// Completes with the lower-cased headers and the body, or with the exception that stopped
        /// serving.
        /// </summary>
        public TaskCompletionSource<(Dictionary<string, string> Headers, string Body)> Received { get; } = new();

        private async Task ServeAsync()
        {
            try
            {
                using var socket = await _listener.AcceptTcpClientAsync();
                await using var tls = new SslStream(socket.GetStream());
                await tls.AuthenticateAsServerAsync(Certificate);
                var buffer = new List<byte>();
                var chunk = new byte[4096];
                int end;
                // Reads until the blank line that ends the headers appears; end is the index of
                // its first CR.
                while ((end = IndexOfBlank(buffer)) < 0)
                    buffer.AddRange(chunk.AsSpan(0, await tls.ReadAsync(chunk)).ToArray());
                var head = System.Text.Encoding.ASCII.GetString(buffer.ToArray(), 0, end).Split("\r\n");
                // Each header line is split at its first colon only, so values holding colons stay
                // whole.
                var headers = head.Skip(1).Select(l => l.Split(':', 2))
                    .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                // The body starts four bytes after end; with end 200 and length 50, reading
                // continues until the buffer holds 254 bytes.
                var length = int.Parse(headers["content-length"]);
                while (buffer.Count < end + 4 + length)
                    buffer.AddRange(chunk.AsSpan(0, await tls.ReadAsync(chunk)).ToArray());
                // The 202 is written before Received completes, so the client gets its answer
                // first.
                await tls.WriteAsync("HTTP/1.1 202 Accepted\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                Received.TrySetResult((headers, System.Text.Encoding.UTF8.GetString(buffer.ToArray(), end + 4, length)));
            }
            catch (Exception ex)
            {
                Received.TrySetException(ex);
            }
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF, or -1 while the sequence is not in the
        /// buffer yet.
        /// </summary>
        private static int IndexOfBlank(List<byte> bytes)
        {
            for (var i = 0; i + 3 < bytes.Count; i++)
                if (bytes[i] == 13 && bytes[i + 1] == 10 && bytes[i + 2] == 13 && bytes[i + 3] == 10)
                    return i;
            return -1;
        }

        public void Dispose()
        {
            _listener.Stop();
            Certificate.Dispose();
        }
    }

    /// <summary>
    /// Every workflow starts automatically and automation is always enabled, so a claimed delivery
    /// starts its run without asking.
    /// </summary>
    private sealed class AutoSettings : IAutomationSettings
    {
        public Task<WorkflowStartPolicy> StartPolicyAsync(string workflowId, CancellationToken ct) =>
            Task.FromResult(WorkflowStartPolicy.Auto);

        public Task<bool> IsEnabledAsync(CancellationToken ct) => Task.FromResult(true);
    }

    /// <summary>An action the workflow names by <c>uses</c>: it reads the size the delivery carried.</summary>
    private sealed class MeasureAction : IRunAction
    {
        /// <summary>
        /// Null until the action runs, and also when the size given is not a number.
        /// </summary>
        public double? Seen { get; private set; }

        public string Uses => "test.measure";

        public RunActionInfo Info { get; } = new("test.measure", "Measure", ImmutableArray.Create("size"));

        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
        {
            // With the delivery's 12 this stores 12 and returns big as true; a null Seen compares
            // false.
            Seen = request.With["size"] is RunNumber n ? n.Value : null;
            return Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(Seen > 10))));
        }

        /// <summary>
        /// Probing returns RunValue.Null.
        /// </summary>
        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }
}

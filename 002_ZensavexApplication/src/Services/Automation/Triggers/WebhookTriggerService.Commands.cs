using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The webhook trigger's commands, sent to the signed-in account's server (<c>v1/triggers</c>); the binding of a
/// created trigger to its workflow node is kept in <see cref="TriggerBindingStore"/> and its callback secret in
/// <see cref="TriggerCallbackSecrets"/>.
/// </summary>
public sealed partial class WebhookTriggerService : IWebhookTriggerService
{
    private readonly IZensavexServerConnection _connection;
    private readonly TriggerCallbackSecrets _callbackSecrets;
    private readonly TriggerBindingStore _bindings;
    private readonly RulesGate _rules;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<WebhookTriggerService>? _logger;
    private readonly TriggerReceiptStore _receipts;

    public WebhookTriggerService(
        IZensavexServerConnection connection,
        IZensavexServerSecretStore secrets,
        TriggerBindingStore bindings,
        RulesGate rules,
        IServiceScopeFactory scopes,
        TimeProvider time,
        ILogger<WebhookTriggerService>? logger,
        TriggerReceiptStore receipts)
    {
        _connection = connection;
        // The callback secrets are kept through a store built here over the server secret store
        // and the clock, not injected.
        _callbackSecrets = new TriggerCallbackSecrets(secrets, time);
        _bindings = bindings;
        _rules = rules;
        _scopes = scopes;
        _time = time;
        _logger = logger;
        _receipts = receipts;
    }

    public async Task<WebhookTriggerState> GetAsync(string workflowId, string nodeId, string connection, CancellationToken ct)
    {
        // Standing is read once, so availability and sign-in are judged from the same value.
        var standing = _connection.Standing;
        if (!standing.IsAvailable)
            return WebhookTriggerState.SignedOut with { Account = WebhookAccountState.AccountUnavailable };
        if (standing.SignedIn is not { } account) return WebhookTriggerState.SignedOut;
        var accountState = !account.OffersTriggers ? WebhookAccountState.Unsupported
            : account.IsDeviceKeyConfirmed ? WebhookAccountState.Ready : WebhookAccountState.ReadyNoKey;

        // A connection with no trigger id gives no binding, and the trigger shows as not set up.
        var triggerId = ExternalTriggers.TriggerIdOf(connection);
        var binding = triggerId is null ? null : _bindings.Find(account.Issuer, account.AccountId, triggerId);
        // A binding that belongs to another workflow counts as none, so this node never shows
        // another workflow's trigger.
        if (binding is null || !string.Equals(binding.WorkflowId, workflowId, StringComparison.Ordinal))
            return new WebhookTriggerState(accountState, account.Origin, null!, null, false, false, null, false, null);

        var response = await _connection.SendAsync("GET", TriggerPath(binding.TriggerId), cancellationToken: ct).ConfigureAwait(false);
        if (!response.IsSuccess)
            return new WebhookTriggerState(accountState, account.Origin, binding.TriggerId, null, false, false, binding.Push,
                binding.FullAccess, Refusal(response));
        // A body that is not a JSON object leaves the URL null and the trigger unpaused.
        var body = JsonNode.Parse(response.Body) as JsonObject;
        var now = _time.GetUtcNow();
        // Counts this trigger's deliveries that were never accepted and whose operation expired
        // within the last NotAcceptedLifetime; older ones are left out.
        var expired = _receipts.List(account.Issuer, account.AccountId).Count(r =>
            string.Equals(r.TriggerId, binding.TriggerId, StringComparison.Ordinal) && r.AcceptedAt is null
            && r.OpExpiresAt is { } until && until < now && until > now - TriggerReceiptStore.NotAcceptedLifetime);
        return new WebhookTriggerState(accountState, account.Origin, binding.TriggerId, (string?)body?["url"],
            (bool?)body?["paused"] ?? false, false, binding.Push, binding.FullAccess, null) { ExpiredDeliveries = expired };
    }

    public async Task<IReadOnlyList<WebhookPushTarget>> PushTargetsAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
        var repositories = await db.Repositories.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        var accounts = await db.IntegrationAccounts.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        var targets = new List<WebhookPushTarget>();
        foreach (var repository in repositories)
        {
            var remotes = RemotesJsonHelper.Deserialize(repository.RemotesJson);
            // The remote named origin is preferred, then the first one; with no remotes the push
            // URL stays null.
            var remote = remotes.FirstOrDefault(r => r.Name == "origin") ?? remotes.FirstOrDefault();
            var pushUrl = remote?.PushUrl ?? remote?.FetchUrl;
            var identity = RepoIdentity.Canonicalize(pushUrl);
            // The host is everything before the first slash, e.g. "example.com/a/b" gives host
            // "example.com" and repository "a/b"; no slash, or one at the start, gives no host.
            var slash = identity?.IndexOf('/') ?? -1;
            var host = slash > 0 ? identity![..slash] : null;
            var account = host is null ? null : accounts.FirstOrDefault(a =>
                Uri.TryCreate(a.BaseUrl, UriKind.Absolute, out var baseUrl)
                && (string.Equals(baseUrl.Host, host, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("api." + host, baseUrl.Host, StringComparison.OrdinalIgnoreCase)));
            var problem = pushUrl is null ? "The repository has no remote to push to."
                : account is null ? "No connected account can push to this repository."
                : null;
            // Without a host/path identity the row is named after the local folder, and no
            // provider repository is set.
            targets.Add(new WebhookPushTarget(repository.Id, slash > 0 ? identity![(slash + 1)..] : Path.GetFileName(repository.CanonicalPath),
                pushUrl, repository.DefaultBranch, account?.Id, account?.DisplayName,
                slash > 0 ? identity![(slash + 1)..] : null, problem));
        }
        return targets;
    }

    public async Task<WebhookResult> CreateAsync(WebhookSetupRequest request, CancellationToken ct)
    {
        if (Account() is not { } account) return WebhookResult.Refused(SignedOutRefusal);
        var target = (await PushTargetsAsync(ct).ConfigureAwait(false)).FirstOrDefault(t => t.RepositoryId == request.RepositoryId);
        // A target that cannot be pinned is refused with its own problem; a repository that is
        // gone gives the fallback text.
        if (target is not { CanPin: true })
            return WebhookResult.Refused(target?.Problem ?? "The repository is no longer in Zensavex.");
        var response = await _connection.SendAsync("POST", "triggers",
            new JsonObject { ["workflowId"] = request.WorkflowId, ["nodeId"] = request.NodeId }.ToJsonString(),
            cancellationToken: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return WebhookResult.Refused(Refusal(response));
        // The reply must carry triggerId, callbackSecret, url and signingSecret; a missing one
        // throws here.
        var body = JsonNode.Parse(response.Body)!.AsObject();
        var triggerId = (string)body["triggerId"]!;
        var callbackSecret = (string)body["callbackSecret"]!;
        var push = new ExternalPushPin(target.RepositoryId, target.Repository!, target.PushUrl!, request.BaseBranch,
            request.Draft, target.ProviderAccountId!.Value, target.ProviderRepository!);
        // The binding is stored under the signed-in account, so another account never finds it.
        _bindings.Bind(account.Issuer, account.AccountId, triggerId, request.WorkflowId, request.NodeId,
            new ExternalRunPinning(push, request.FullAccess));
        // The callback secret is kept locally under the account and trigger id, where callback
        // signing reads it.
        await _callbackSecrets.RotateAsync(account.Issuer, account.AccountId, triggerId, callbackSecret, ct).ConfigureAwait(false);
        return WebhookResult.Done(new WebhookSecrets(triggerId, (string)body["url"]!, (string)body["signingSecret"]!, callbackSecret));
    }

    public Task<WebhookResult> RotateSigningSecretAsync(string triggerId, CancellationToken ct) =>
        RotateAsync(triggerId, "signing-secret", ct);

    public Task<WebhookResult> RotateCallbackSecretAsync(string triggerId, CancellationToken ct) =>
        RotateAsync(triggerId, "callback-secret", ct);

    public async Task<WebhookResult> SetPausedAsync(string triggerId, bool paused, CancellationToken ct)
    {
        if (Account() is null) return WebhookResult.Refused(SignedOutRefusal);
        var response = await _connection.SendAsync("PUT", TriggerPath(triggerId) + "/paused",
            new JsonObject { ["paused"] = paused }.ToJsonString(), cancellationToken: ct).ConfigureAwait(false);
        return response.IsSuccess ? WebhookResult.Done() : WebhookResult.Refused(Refusal(response));
    }

    public async Task<WebhookResult> DeleteAsync(string triggerId, CancellationToken ct)
    {
        if (Account() is not { } account) return WebhookResult.Refused(SignedOutRefusal);
        var response = await _connection.SendAsync("DELETE", TriggerPath(triggerId), cancellationToken: ct).ConfigureAwait(false);
        // A trigger the server no longer has is gone all the same.
        if (!response.IsSuccess && response.Status != 404) return WebhookResult.Refused(Refusal(response));
        _bindings.Unbind(account.Issuer, account.AccountId, triggerId);
        await _callbackSecrets.DeleteAsync(account.Issuer, account.AccountId, triggerId, ct).ConfigureAwait(false);
        return WebhookResult.Done();
    }

    public async Task<WebhookResult> SetUpDeviceKeyAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        // The account service comes from a scope of its own, disposed when this call ends.
        var refusal = await scope.ServiceProvider.GetRequiredService<IZensavexServerAccountService>()
            .SetUpDeviceKeyAsync(ct).ConfigureAwait(false);
        return refusal is null ? WebhookResult.Done() : WebhookResult.Refused(refusal);
    }

    private const string SignedOutRefusal = "Sign in to your Zensavex server to change this webhook.";

    private ZensavexServerAccountRecord? Account() => _connection.Standing.SignedIn;

    private async Task<WebhookResult> RotateAsync(string triggerId, string which, CancellationToken ct)
    {
        if (Account() is not { } account) return WebhookResult.Refused(SignedOutRefusal);
        var response = await _connection.SendAsync("POST", TriggerPath(triggerId) + "/" + which, cancellationToken: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return WebhookResult.Refused(Refusal(response));
        var body = JsonNode.Parse(response.Body)!.AsObject();
        // A secret the reply lacks becomes empty, and only a non-empty callback secret replaces
        // the stored one.
        var signing = (string?)body["signingSecret"] ?? "";
        var callback = (string?)body["callbackSecret"] ?? "";
        if (callback.Length > 0)
            await _callbackSecrets.RotateAsync(account.Issuer, account.AccountId, triggerId, callback, ct).ConfigureAwait(false);
        // The answer carries no URL; the editor fills in the one it shows.
        return WebhookResult.Done(new WebhookSecrets(triggerId, (string?)body["url"] ?? "", signing, callback));
    }

    /// <summary>
    /// Only a canonical UUID is put into a request path, so an id can never add segments or a
    /// query. Any other id throws instead of being refused.
    /// </summary>
    private static string TriggerPath(string triggerId) =>
        ExternalTriggers.IsCanonicalUuid(triggerId)
            ? "triggers/" + triggerId
            : throw new ArgumentException("A trigger id is a canonical lowercase UUID.", nameof(triggerId));

    /// <summary>
    /// The server's problem code is shown when present, else the HTTP status in invariant digits,
    /// e.g. "(404)".
    /// </summary>
    private static string Refusal(ZensavexServerApiResponse response) =>
        $"The Zensavex server refused this ({response.ProblemCode ?? response.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)}).";
}

// Stand-in for the Zensavex server: the sign-in (OIDC discovery, authorize with PKCE, token,
// revocation), the v1 API the desktop calls (me, me/sessions, device key, deliveries and their steps, triggers).
// State lives in memory; one account, auto-approved sign-ins.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Stubs.ZensavexServer;

public sealed class StandInServer : IAsyncDisposable
{
    public const string ClientId = "zensavex-desktop";

    private readonly WebApplication _app;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, PendingCode> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, Grant> _accessTokens = new();
    private readonly ConcurrentQueue<JsonObject> _deliveries = new();
    private readonly ConcurrentDictionary<string, JsonObject> _triggers = new();

    private StandInServer(WebApplication app) => _app = app;

    /// <summary>The server's origin, e.g. <c>http://127.0.0.1:5123</c>.</summary>
    public string Origin { get; private set; } = "";

    public string Issuer => Origin + "/";

    public string AccountId { get; set; } = "acct_standin";
    public string DisplayName { get; set; } = "Stand-in User";
    public string Email { get; set; } = "standin@example.invalid";
    public string ServerName { get; set; } = "Zensavex stand-in";
    public string? MinDesktopVersion { get; set; }

    /// <summary>Sessions signed in so far (by id), with the device key each registered.</summary>
    public ConcurrentDictionary<string, SessionState> Sessions { get; } = new();

    /// <summary>Problem-report zips received, by report id.</summary>
    public ConcurrentDictionary<string, byte[]> Reports { get; } = new();

    /// <summary>How many refresh tokens are still good.</summary>
    public int LiveRefreshTokens => _refreshTokens.Count;

    /// <summary>Every token grant's refresh token, so a test can end a session from "elsewhere".</summary>
    public void RevokeAll()
    {
        _refreshTokens.Clear();
        _accessTokens.Clear();
    }

    /// <summary>Every step the desktop posted for a delivery (accept, reject, heartbeat, outcome...), with its body.</summary>
    public ConcurrentQueue<(string DeliveryId, string Step, string Body)> Steps { get; } = new();

    /// <summary>
    /// Queues a webhook delivery for the next claim. Its envelope names the delivery and trigger, the request id, when
    /// it came and until when it may be taken, and the payload (JSON, or else text).
    /// </summary>
    /// <summary>The triggers created so far and not deleted, by id.</summary>
    public ICollection<string> TriggerIds => _triggers.Keys;

    public string EnqueueDelivery(string triggerId, string payloadJson)
    {
        var id = Guid.NewGuid().ToString("D");
        _deliveries.Enqueue(new JsonObject { ["deliveryId"] = id, ["triggerId"] = triggerId, ["payload"] = payloadJson });
        return id;
    }

    public static async Task<StandInServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new StandInServer(app);
        server.Map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.Origin = address.TrimEnd('/');
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/.well-known/zensavex-server", () => Results.Json(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["product"] = "zensavex-server",
            ["issuer"] = Issuer,
            ["apiBaseUrl"] = Origin,
            ["apiVersions"] = new JsonArray("v1"),
            ["features"] = new JsonArray("triggers"),
            ["displayName"] = ServerName,
            ["instanceId"] = "standin-1",
            ["minDesktopVersion"] = MinDesktopVersion,
            ["desktop"] = new JsonObject
            {
                ["clientId"] = ClientId,
                ["redirectHosts"] = new JsonArray("127.0.0.1"),
                ["redirectPath"] = "/oauth/callback",
            },
        }));

        // This discovery document lacks jwks_uri and other fields that OpenID Connect discovery
        // requires of a provider, such as response_types_supported and
        // id_token_signing_alg_values_supported. A client therefore cannot fetch a key from it to
        // check the id token's signature.
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new JsonObject
        {
            ["issuer"] = Issuer,
            ["authorization_endpoint"] = Origin + "/oauth/authorize",
            ["token_endpoint"] = Origin + "/oauth/token",
            ["revocation_endpoint"] = Origin + "/oauth/revoke",
            ["code_challenge_methods_supported"] = new JsonArray("S256"),
            ["authorization_response_iss_parameter_supported"] = true,
        }));

        // The human approves at once: back to the loopback redirect with a one-time code.
        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            if (q["client_id"] != ClientId || q["response_type"] != "code" || q["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(q["redirect_uri"]) || !Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect)
                || redirect.Host != "127.0.0.1")
            {
                return Results.BadRequest();
            }

            var code = Token();
            _codes[code] = new PendingCode(q["redirect_uri"]!, q["code_challenge"]!, q["nonce"]!);
            var back = redirect + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(q["state"]!)
                       + "&iss=" + Uri.EscapeDataString(Issuer);
            return Results.Redirect(back);
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId) return OAuthError("invalid_client");
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // A pending code here has no lifetime and is only dropped when it is redeemed.
                    // OAuth servers also let an unused authorization code expire after a short
                    // time.
                    if (!_codes.TryRemove(form["code"].ToString(), out var pending)
                        || pending.RedirectUri != form["redirect_uri"]
                        || Challenge(form["code_verifier"].ToString()) != pending.Challenge)
                    {
                        return OAuthError("invalid_grant");
                    }

                    var session = new SessionState(Guid.NewGuid().ToString("D"));
                    Sessions[session.Id] = session;
                    return Issue(new Grant(AccountId, session.Id), pending.Nonce);
                case "refresh_token":
                    if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant)) return OAuthError("invalid_grant");
                    return Issue(grant, nonce: null);
                default:
                    return OAuthError("unsupported_grant_type");
            }
        });

        app.MapPost("/oauth/revoke", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var token = form["token"].ToString();
            _refreshTokens.TryRemove(token, out _);
            _accessTokens.TryRemove(token, out _);
            return Results.Ok();
        });

        app.MapGet("/v1/me", (HttpRequest request) => Authorized(request, grant => Results.Json(new JsonObject
        {
            ["id"] = grant.AccountId,
            ["displayName"] = DisplayName,
            ["email"] = Email,
        })));

        app.MapGet("/v1/me/sessions", (HttpRequest request) => Authorized(request, grant =>
            Results.Json(new JsonArray(Sessions.Values.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id,
                ["current"] = s.Id == grant.SessionId,
            }).ToArray()))));

        // Device key: the public JWK is registered, then proven by answering a challenge sealed to it.
        app.MapPut("/v1/me/sessions/current/public-key", async (HttpRequest request) =>
        {
            if (GrantOf(request) is not { } grant) return Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (body?["jwk"] is not JsonObject jwk || jwk["n"]?.GetValue<string>() is not { } n || jwk["e"]?.GetValue<string>() is not { } e)
            {
                return Problem(400, "invalid_key");
            }

            // The key id is the RFC 7638 thumbprint of the public key.
            var kid = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(
                "{\"e\":" + JsonSerializer.Serialize(e) + ",\"kty\":\"RSA\",\"n\":" + JsonSerializer.Serialize(n) + "}")));

            var session = Sessions[grant.SessionId];
            if (session.Kid == kid && session.ConfirmedAt is { } confirmed)
                return Results.Json(new JsonObject { ["kid"] = kid, ["confirmedAt"] = confirmed.ToString("O") });
            var nonce = Base64Url(RandomNumberGenerator.GetBytes(32));
            session.Kid = kid;
            session.PublicKey = new RSAParameters { Modulus = FromBase64Url(n), Exponent = FromBase64Url(e) };
            session.Nonce = nonce;
            session.ConfirmedAt = null;
            var challenge = SealTo(session, JsonSerializer.SerializeToUtf8Bytes(new { v = "zensavex-key-challenge-1", nonce }));
            return Results.Json(new JsonObject { ["kid"] = kid, ["challenge"] = challenge });
        });

        app.MapPost("/v1/me/sessions/current/public-key/confirm", async (HttpRequest request) =>
        {
            if (GrantOf(request) is not { } grant) return Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var session = Sessions[grant.SessionId];
            if (session.Nonce is null || body?["nonce"]?.GetValue<string>() != session.Nonce)
                return Problem(400, "key_challenge_invalid");
            session.ConfirmedAt = DateTimeOffset.UtcNow;
            session.Nonce = null;
            return Results.Json(new JsonObject { ["kid"] = session.Kid, ["confirmedAt"] = session.ConfirmedAt.Value.ToString("O") });
        });

        app.MapPost("/v1/triggers", async (HttpRequest request) =>
        {
            if (GrantOf(request) is null) return Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var id = Guid.NewGuid().ToString("D");
            body["triggerId"] = id;
            body["url"] = Origin + "/hooks/" + id;
            body["paused"] = false;
            _triggers[id] = body;
            // The two secrets are shown once, in this answer only.
            var answer = (JsonObject)body.DeepClone();
            answer["signingSecret"] = Token();
            answer["callbackSecret"] = CallbackSecret();
            return Results.Json(answer);
        });

        app.MapGet("/v1/triggers/{triggerId}", (string triggerId, HttpRequest request) => Authorized(request, grant =>
            _triggers.TryGetValue(triggerId, out var trigger) ? Results.Json(trigger) : Problem(404, "trigger_not_found")));

        app.MapDelete("/v1/triggers/{triggerId}", (string triggerId, HttpRequest request) => Authorized(request, grant =>
            _triggers.TryRemove(triggerId, out _) ? Results.NoContent() : Problem(404, "trigger_not_found")));

        app.MapPut("/v1/triggers/{triggerId}/paused", async (string triggerId, HttpRequest request) =>
        {
            if (GrantOf(request) is null) return Unauthorized();
            if (!_triggers.TryGetValue(triggerId, out var trigger)) return Problem(404, "trigger_not_found");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            trigger["paused"] = (bool?)body?["paused"] ?? false;
            return Results.Json(trigger);
        });

        // Rotation of either secret ("signing-secret" or "callback-secret"): the new one is shown once.
        app.MapPost("/v1/triggers/{triggerId}/{secret}", (string triggerId, string secret, HttpRequest request) => Authorized(request, grant =>
            !_triggers.ContainsKey(triggerId) ? Problem(404, "trigger_not_found")
            : secret switch
            {
                "signing-secret" => Results.Json(new JsonObject { ["signingSecret"] = Token() }),
                "callback-secret" => Results.Json(new JsonObject { ["callbackSecret"] = CallbackSecret() }),
                _ => Problem(404, "not_found"),
            }));

        // An outside service posting to a trigger's webhook URL: queued for the device to claim.
        app.MapPost("/hooks/{triggerId}", async (string triggerId, HttpRequest request) =>
        {
            if (!_triggers.TryGetValue(triggerId, out var trigger)) return Results.NotFound();
            if ((bool?)trigger["paused"] == true) return Problem(409, "trigger_paused");
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            return Results.Json(new JsonObject { ["deliveryId"] = EnqueueDelivery(triggerId, await reader.ReadToEndAsync()) });
        });

        app.MapPost("/v1/me/deliveries/claim", async (HttpRequest request) =>
        {
            if (GrantOf(request) is not { } grant) return Unauthorized();
            var session = Sessions[grant.SessionId];
            if (session.ConfirmedAt is null) return Problem(409, "no_device_key");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var capacity = body?["capacity"]?.GetValue<int>() ?? 1;
            var claimed = new JsonArray();
            while (claimed.Count < capacity && _deliveries.TryDequeue(out var delivery))
            {
                var now = DateTimeOffset.UtcNow;
                var text = delivery["payload"]!.GetValue<string>();
                JsonNode? payload;
                try { payload = JsonNode.Parse(text); }
                catch (JsonException) { payload = JsonValue.Create(text); }
                var envelope = new JsonObject
                {
                    ["deliveryId"] = delivery["deliveryId"]!.GetValue<string>(),
                    ["triggerId"] = delivery["triggerId"]!.GetValue<string>(),
                    ["requestId"] = delivery["deliveryId"]!.GetValue<string>(),
                    ["type"] = "webhook",
                    ["receivedAt"] = now.ToString("O"),
                    ["expiresAt"] = now.AddHours(1).ToString("O"),
                    ["payload"] = payload,
                };
                claimed.Add(new JsonObject
                {
                    ["deliveryId"] = delivery["deliveryId"]!.GetValue<string>(),
                    ["triggerId"] = delivery["triggerId"]!.GetValue<string>(),
                    ["envelope"] = envelope.ToJsonString(),
                    ["leaseToken"] = Base64Url(RandomNumberGenerator.GetBytes(16)),
                    ["leaseUntil"] = now.AddMinutes(5).ToString("O"),
                    ["opExpiresAt"] = now.AddHours(1).ToString("O"),
                    ["generation"] = 1,
                });
            }

            return Results.Json(new JsonObject { ["deliveries"] = claimed });
        });

        // The problem-report intake (a separate service in production; here on the same listener so a
        // run can point ZENSAVEX_REPORT_ENDPOINT at it): keeps the zip, answers with a reference.
        app.MapPost("/problem-reports", async (HttpRequest request) =>
        {
            if (request.ContentType != "application/zip" || request.Headers["X-Report-Id"].ToString() is not { Length: > 0 } reportId)
                return Results.Json(new JsonObject { ["error"] = "bad_request", ["reason"] = "not-a-report" }, statusCode: 400);
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var sha = Convert.ToHexStringLower(SHA256.HashData(buffer.ToArray()));
            if (sha != request.Headers["X-Content-Sha256"].ToString())
                return Results.Json(new JsonObject { ["error"] = "bad_request", ["reason"] = "digest-mismatch" }, statusCode: 400);
            var duplicate = !Reports.TryAdd(reportId, buffer.ToArray());
            return Results.Json(new JsonObject
            {
                ["id"] = reportId,
                ["reference"] = "SI-" + reportId[..8].ToUpperInvariant(),
                ["status"] = duplicate ? "duplicate" : "stored",
                ["retentionDays"] = 30,
            });
        });

        app.MapPost("/v1/me/deliveries/{deliveryId}/{step}", async (HttpRequest request, string deliveryId, string step) =>
        {
            if (GrantOf(request) is null) return Unauthorized();
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            Steps.Enqueue((deliveryId, step, await reader.ReadToEndAsync()));
            var answer = new JsonObject { ["deliveryId"] = deliveryId, ["step"] = step };
            if (step == "reject") answer["rejectRef"] = "rej_" + deliveryId[..8];
            return Results.Json(answer);
        });
    }

    private IResult Issue(Grant grant, string? nonce)
    {
        var access = Token();
        var refresh = Token();
        // Access tokens here have no lifetime. One stays good until it is revoked or RevokeAll
        // runs, even though the answer gives expires_in 300. An OAuth server that enforces that
        // lifetime stops accepting the token once it runs out.
        _accessTokens[access] = grant;
        _refreshTokens[refresh] = grant;
        var answer = new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "Bearer",
            ["expires_in"] = 300,
            ["refresh_token"] = refresh,
        };
        if (nonce is not null) answer["id_token"] = IdToken(grant, nonce);
        return Results.Json(answer);
    }

    /// <summary>An HS256-signed id token; the desktop checks its claims, not the signature.</summary>
    private string IdToken(Grant grant, string nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = Issuer, aud = ClientId, sub = grant.AccountId, nonce, iat = now, exp = now + 300, sid = grant.SessionId,
        }));
        var signature = Base64Url(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + signature;
    }

    /// <summary>A compact JWE (RSA-OAEP-256, A256GCM) sealed to the session's registered key.</summary>
    private static string SealTo(SessionState session, byte[] plain)
    {
        using var rsa = RSA.Create(session.PublicKey!.Value);
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RSA-OAEP-256", enc = "A256GCM", kid = session.Kid }));
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(iv, plain, cipher, tag, Encoding.ASCII.GetBytes(header));
        var wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        return string.Join('.', header, Base64Url(wrapped), Base64Url(iv), Base64Url(cipher), Base64Url(tag));
    }

    private IResult Authorized(HttpRequest request, Func<Grant, IResult> answer) =>
        GrantOf(request) is { } grant ? answer(grant) : Unauthorized();

    private Grant? GrantOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // The scheme is matched case-sensitively, so a header such as "bearer abc" gets a 401
        // here. HTTP authentication scheme names are case-insensitive.
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.TryGetValue(header[7..], out var grant) ? grant : null;
    }

    private static IResult Unauthorized() => Problem(401, "invalid_token");

    private static IResult Problem(int status, string code) =>
        Results.Json(new JsonObject { ["type"] = "about:blank", ["code"] = code, ["status"] = status }, statusCode: status);

    private static IResult OAuthError(string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: 400);

    private static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>A callback secret in the form the desktop signs with: <c>whsec_</c> and 32 random bytes in base64.</summary>
    private static string CallbackSecret() => "whsec_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    private static byte[] FromBase64Url(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);

    private sealed record PendingCode(string RedirectUri, string Challenge, string Nonce);

    public sealed record Grant(string AccountId, string SessionId);

    public sealed class SessionState(string id)
    {
        public string Id { get; } = id;
        public string? Kid { get; set; }
        public RSAParameters? PublicKey { get; set; }
        public string? Nonce { get; set; }
        public DateTimeOffset? ConfirmedAt { get; set; }
    }
}

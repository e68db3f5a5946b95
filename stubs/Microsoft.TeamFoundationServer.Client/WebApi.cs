// Stand-in for Microsoft.VisualStudio.Services.WebApi (package Microsoft.VisualStudio.Services.Client,
// not served here): VssConnection, the shared REST plumbing of the typed clients, the identity
// reference and the service-response exceptions. Requests go to the connection's base URL
// (the organization or collection URL) with api-version 7.1.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualStudio.Services.Common;

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection : IDisposable
    {
        private readonly HttpClient _http;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            BaseUri = baseUrl;
            Credentials = credentials;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        public Uri BaseUri { get; }

        public VssCredentials Credentials { get; }

        /// <summary>The identity the credentials belong to, known once <see cref="ConnectAsync"/> has run.</summary>
        public Microsoft.VisualStudio.Services.Identity.Identity? AuthorizedIdentity { get; private set; }

        /// <summary>Reads <c>_apis/connectionData</c>, which names the authenticated user.</summary>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            var rest = new VssRest(_http, BaseUri, Credentials);
            var data = await rest.SendAsync<ConnectionData>(HttpMethod.Get, "_apis/connectionData", null, null, cancellationToken).ConfigureAwait(false);
            AuthorizedIdentity = data?.AuthenticatedUser;
        }

        /// <summary>
        /// This stub builds a new client on every call; the library caches one client per type on
        /// the connection.
        /// </summary>
        public Task<T> GetClientAsync<T>(CancellationToken cancellationToken = default) where T : VssHttpClientBase
        {
            var client = (T)Activator.CreateInstance(typeof(T), BaseUri, Credentials)!;
            client.Rest = new VssRest(_http, BaseUri, Credentials);
            return Task.FromResult(client);
        }

        public void Dispose() => _http.Dispose();

        private sealed class ConnectionData
        {
            public Microsoft.VisualStudio.Services.Identity.Identity? AuthenticatedUser { get; set; }
        }
    }

    public abstract class VssHttpClientBase : IDisposable
    {
        private VssRest? _rest;

        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
        {
            BaseAddress = baseUrl;
            Credentials = credentials;
        }

        public Uri BaseAddress { get; }

        protected VssCredentials Credentials { get; }

        internal VssRest Rest
        {
            get => _rest ??= new VssRest(new HttpClient(), BaseAddress, Credentials);
            set => _rest = value;
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike the library, which releases the client's
        /// HTTP handler.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The REST plumbing: JSON in camelCase, enums as camelCase strings, errors as VssExceptions.</summary>
    internal sealed class VssRest(HttpClient http, Uri baseUri, VssCredentials credentials)
    {
        internal const string ApiVersion = "7.1";

        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        internal static string Seg(string value) => Uri.EscapeDataString(value);

        public async Task<T?> SendAsync<T>(HttpMethod method, string path, IEnumerable<KeyValuePair<string, string?>>? query, object? body, CancellationToken cancellationToken, string contentType = "application/json")
        {
            var root = baseUri.AbsoluteUri.EndsWith('/') ? baseUri.AbsoluteUri : baseUri.AbsoluteUri + "/";
            var sb = new StringBuilder(root).Append(path).Append(path.Contains('?') ? '&' : '?').Append("api-version=").Append(ApiVersion);
            if (query is not null)
            {
                foreach (var (key, value) in query)
                {
                    if (value is null) continue;
                    sb.Append('&').Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
                }
            }

            using var request = new HttpRequestMessage(method, sb.ToString());
            request.Headers.Authorization = credentials.ToHeader();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body is not null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
            }

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new VssServiceResponseException(0, e.Message, e);
            }
            using (response)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw ToException(response, text);
                if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(text)) return default;
                return JsonSerializer.Deserialize<T>(text, Json);
            }
        }

        /// <summary>Reads a list answer, <c>{ "count": n, "value": [...] }</c>.</summary>
        public async Task<List<T>> SendListAsync<T>(HttpMethod method, string path, IEnumerable<KeyValuePair<string, string?>>? query, object? body, CancellationToken cancellationToken)
        {
            var list = await SendAsync<ListOf<T>>(method, path, query, body, cancellationToken).ConfigureAwait(false);
            return list?.Value ?? new List<T>();
        }

        private static Exception ToException(HttpResponseMessage response, string text)
        {
            var message = ReadMessage(text) ?? $"Azure DevOps answered {(int)response.StatusCode} {response.ReasonPhrase}.";
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return new VssUnauthorizedException(message);
                case HttpStatusCode.TooManyRequests:
                    var retry = response.Headers.RetryAfter;
                    DateTime? at = retry?.Delta is { } delta ? DateTime.UtcNow + delta
                        : retry?.Date is { } date ? date.UtcDateTime : null;
                    return at is { } when
                        ? new Exceptions.ClientRequestThrottledException(message) { RetryAfterDateTime = when }
                        : new VssServiceResponseException(response.StatusCode, message, null);
                default:
                    return new VssServiceResponseException(response.StatusCode, message, null);
            }
        }

        private static string? ReadMessage(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private sealed class ListOf<T>
        {
            public int Count { get; set; }
            public List<T>? Value { get; set; }
        }
    }

    /// <summary>A reference to a user or group as Azure DevOps returns it.</summary>
    public class IdentityRef
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? UniqueName { get; set; }
        public string? Url { get; set; }
        public string? ImageUrl { get; set; }
    }

    /// <summary>An answer with a failure status the other exception types do not name.</summary>
    public class VssServiceResponseException : VssServiceException
    {
        public VssServiceResponseException(HttpStatusCode code, string message, Exception? innerException) : base(message)
        {
            HttpStatusCode = code;
            // This stub drops the inner exception; the library passes it to its base.
            _ = innerException;
        }

        public HttpStatusCode HttpStatusCode { get; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Exceptions
{
    using Microsoft.VisualStudio.Services.Common;

    /// <summary>The server is throttling this client (429).</summary>
    public class TooManyRequestsException : VssServiceException
    {
        public TooManyRequestsException(string message) : base(message) { }
    }

    /// <summary>A throttled request that names when it may be retried.</summary>
    public class ClientRequestThrottledException : TooManyRequestsException
    {
        public ClientRequestThrottledException(string message) : base(message) { }

        public DateTime RetryAfterDateTime { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.Identity
{
    using System.Text.Json;

    public class Identity
    {
        public Guid Id { get; set; }
        public string? ProviderDisplayName { get; set; }
        public string? CustomDisplayName { get; set; }
        public Dictionary<string, JsonElement>? Properties { get; set; }

        public string? DisplayName => string.IsNullOrEmpty(CustomDisplayName) ? ProviderDisplayName : CustomDisplayName;

        /// <summary>A property's <c>$value</c>, e.g. "Account" (the sign-in name, usually the email).</summary>
        public string? GetProperty(string name) =>
            Properties is not null && Properties.TryGetValue(name, out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("$value", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}

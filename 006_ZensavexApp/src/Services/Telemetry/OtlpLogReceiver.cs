using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// Loopback OTLP/HTTP-JSON <c>/v1/logs</c> receiver for Claude Code's first-party usage
/// events. One listener per Zensavex process, shared by its local and WSL shells — the
/// <see cref="Zensavex.Application.Services.IClaudeTelemetryStore"/> routes each record
/// to the session that owns the launch token.
///
/// Zensavex is Claude's only telemetry collector, so the receiver never forwards — and
/// every response is an empty <c>{}</c>. Claude gets one attempt per batch with no
/// retry, so every end in this file answers "handled"; a batch lost to an error or a
/// drain falls back to the transcript scan and is never retried.
///
/// Ports come from an override, a persisted port, a per-user seed in a base-4096
/// window, or an ephemeral port.
/// </summary>
public sealed class OtlpLogReceiver : BackgroundService
{
    internal const int MaxConnections = 64;
    private const int DarwinSolSocket = 65535;
    private const int DarwinSoReuseAddr = 4;

    private readonly IClaudeTelemetryStore _store;
    private readonly string _portFilePath;
    private readonly ILogger<OtlpLogReceiver> _logger;
    private readonly int? _portOverride;
    private readonly string _userName;

    private TcpListener? _listener;
    private CancellationTokenSource? _handlerCts;
    private volatile bool _stopping;
    private bool _bindAttempted;
    private readonly object _bindGate = new();

    /// <summary>Per-connection bookkeeping so shutdown can drain what is already in flight.</summary>
    private readonly ConcurrentDictionary<Socket, Connection> _connections = new();

    internal static TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Window for a request's first bytes before the handler frees the connection.</summary>
    internal static TimeSpan HeadTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Startup probe budget per seed port; a refused SYN answers effectively immediately.</summary>
    internal static TimeSpan PortProbeTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>Deliberately short: how long shutdown waits for in-flight handlers.</summary>
    internal static TimeSpan DrainBudget = TimeSpan.FromMilliseconds(500);
    public OtlpLogReceiver(IClaudeTelemetryStore store,
                           string portFilePath,
                           ILogger<OtlpLogReceiver> logger,
                           int? portOverride = null,
                           string? userName = null)
    {
        _store = store;
        _portFilePath = portFilePath;
        _logger = logger;
        _portOverride = portOverride;
        _userName = string.IsNullOrEmpty(userName) ? Environment.UserName : userName;
    }

    /// <summary>The shell-visible endpoint, once <see cref="Bind"/> has bound a port.</summary>
    public Uri? LogsEndpoint { get; private set; }

    internal int? BoundPort => (_listener?.LocalEndpoint as IPEndPoint)?.Port;

    /// <summary>The seed port for a user name: FNV-1a over UTF-8, base 4096 above 41000.</summary>
    internal static int PortForUser(string userName)
    {
        // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime; the multiply wraps
        // silently because the arithmetic is unsigned and unchecked.
        var hash = 2166136261u;
        // Lowercasing first means user names differing only in case share one seed port, and
        // therefore one listener slot.
        foreach (var b in Encoding.UTF8.GetBytes(userName.ToLowerInvariant()))
        {
            hash ^= b;
            hash *= 16777619u;
        }
        // hash % 4096 is 0..4095, so seed ports always fall in 41000..45095; a hash remainder of
        // 100 gives port 41100.
        return 41000 + (int)(hash % 4096u);
    }

    /// <summary>
    /// Binds once, synchronously, and persists the winner. A no-op once it has been
    /// attempted — the outcome is process-wide, and callers may invoke this on every
    /// shell launch.
    /// </summary>
    public void Bind()
    {
        lock (_bindGate)
        {
            // The flag is set before any attempt, so a failed bind is also final for the process.
            if (_bindAttempted) return;
            _bindAttempted = true;

            // An override stands alone; otherwise try the persisted port, the user's
            // seed port (unless it is the persisted one), and finally an ephemeral port.
            var candidates = new List<(int port, string source)>();
            if (_portOverride is { } over)
                candidates.Add((over, "override"));
            else
            {
                if (ReadPersistedPort() is { } persisted)
                    candidates.Add((persisted, "persisted"));
                var seed = PortForUser(_userName);
                // The seed is skipped when it equals the persisted port, so the same port is never
                // probed twice.
                if (candidates.All(c => c.port != seed))
                    candidates.Add((seed, "seed"));
                // Port 0 asks the system for an ephemeral port. It is the last resort, and its
                // result is persisted like any other winner.
                candidates.Add((0, "ephemeral"));
            }

            foreach (var (port, source) in candidates)
            {
                var listener = TryListen(port);
                if (listener is null) continue;
                _listener = listener;
                var actual = ((IPEndPoint)listener.LocalEndpoint).Port;
                LogsEndpoint = new Uri($"http://127.0.0.1:{actual.ToString(CultureInfo.InvariantCulture)}/v1/logs");
                // An override is never persisted, so a later run without the override still goes
                // back to the persisted or seed port.
                if (_portOverride is null) PersistPort(actual);
                _logger.LogInformation("OTLP receiver listening on {Endpoint:l} ({Source:l})", LogsEndpoint.ToString(), source);
                return;
            }
            _logger.LogWarning("OTLP receiver could not bind a loopback port; Claude usage stays transcript-based");
        }
    }

    /// <summary>
    /// One bind attempt. A port that answers a TCP connect is never bound: on linux and
    /// macOS <see cref="TcpListener.Start()"/> sets address reuse, which lets that bind
    /// succeed alongside another user's listener — and a connection could then land on
    /// either.
    /// </summary>
    private TcpListener? TryListen(int port)
    {
        // Windows skips the connect probe because its exclusive bind below already refuses a held
        // port. Port 0 skips both, since the system picks a free one.
        if (port != 0 && !OperatingSystem.IsWindows() && SomethingListensOn(port))
        {
            _logger.LogDebug("OTLP receiver: port {Port} already answers on loopback", port);
            return null;
        }

        TcpListener? listener = null;
        try
        {
            if (port != 0 && OperatingSystem.IsWindows())
            {
                // Probe the port on all interfaces with an exclusive socket first, so a
                // port held by another listener is refused.
                using var exclusive = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ExclusiveAddressUse on a socket bound to IPAddress.Any makes the bind fail if
                // any listener holds this port on any interface. The socket is disposed at the end
                // of the block, so the loopback listener below takes the port right after.
                exclusive.ExclusiveAddressUse = true;
                exclusive.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            if (OperatingSystem.IsWindows())
                listener.ExclusiveAddressUse = true;
            else if (OperatingSystem.IsMacOS())
                listener.Server.SetRawSocketOption(DarwinSolSocket, DarwinSoReuseAddr, BitConverter.GetBytes(1));
            // Backlog sized to the connection cap.
            listener.Start(MaxConnections);
            return listener;
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or PlatformNotSupportedException)
        {
            _logger.LogDebug("OTLP receiver: port {Port} unavailable ({Error})", port, (e as SocketException)?.SocketErrorCode.ToString() ?? e.GetType().Name);
            try { listener?.Stop(); } catch { }
            return null;
        }
    }

    private static bool SomethingListensOn(int port)
    {
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var connect = probe.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port));
            // A probe counts as "something listens" only if the connect finished within
            // PortProbeTimeout. A timeout, a refusal or any exception reads as free.
            return connect.Wait(PortProbeTimeout) && probe.Connected;
        }
        catch
        {
            return false;
        }
    }

    private int? ReadPersistedPort()
    {
        try
        {
            // NumberStyles.None rejects signs, whitespace and separators after Trim. Only ports
            // 1025..65535 are accepted, so a stale 0 or privileged port falls through to the seed.
            if (File.Exists(_portFilePath) && int.TryParse(File.ReadAllText(_portFilePath).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                && port is > 1024 and < 65536)
                return port;
        }
        catch
        {
            // A corrupt or unreadable file is not fatal; deriving the seed stands in.
        }
        return null;
    }

    private void PersistPort(int port)
    {
        try
        {
            var text = port.ToString(CultureInfo.InvariantCulture);
            // Skipping an unchanged write keeps every shell launch from rewriting the file.
            if (File.Exists(_portFilePath) && File.ReadAllText(_portFilePath).Trim() == text)
                return;
            var dir = Path.GetDirectoryName(_portFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Write-then-rename: a shell reading mid-write never sees a torn port.
            var tempPath = _portFilePath + ".zensavex-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tempPath, text);
            // overwrite: true replaces an existing file in one rename. A failure leaves the temp
            // file behind, and the catch ignores it.
            File.Move(tempPath, _portFilePath, overwrite: true);
        }
        catch
        {
            // Best-effort: an unwritable data directory survives as this process's port.
        }
    }

    // -----------------------------------------------------------------------
    // Accept loop and per-connection handling
    // -----------------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_listener is null)
        {
            // Nothing was bound; there is nothing to serve.
            _logger.LogDebug("OTLP receiver: no listener bound; not serving");
            return;
        }

        _handlerCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var token = _handlerCts.Token;
        _logger.LogDebug("OTLP receiver: accepting connections");

        while (!token.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await _listener.AcceptSocketAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;  // StopAsync arrived between the loop check and the await.
            }
            catch (SocketException) when (_stopping)
            {
                break;  // StopAsync stopped the listener between the check and the accept.
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "OTLP receiver: accept failed; backing off");
                try { await Task.Delay(100, token); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // At the cap, an idle connection that has sent no head yet is closed to make room.
            // Only when every connection has spoken is the newcomer refused.
            if (_connections.Count >= MaxConnections && !EvictOldestIdle())
            {
                // Every connection has already spoken: refuse the newcomer instead.
                _logger.LogDebug(
                    "OTLP receiver: connection storm; closing past {Max} ({Active} active)",
                    MaxConnections, _connections.Count);
                CloseQuietly(client);
                continue;
            }

            var connection = new Connection(DateTime.UtcNow);
            // The connection is registered before its handler starts, so eviction and shutdown can
            // see it from the first moment.
            _connections[client] = connection;
            // CancellationToken.None lets the finally block run even after shutdown, so every
            // connection is always removed from the dictionary and closed.
            connection.Handler = Task.Run(async () =>
            {
                try { await HandleConnectionAsync(client, connection, token); }
                finally
                {
                    _connections.TryRemove(client, out _);
                    CloseQuietly(client);
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Closes the oldest connection still waiting on its first bytes, making room for a
    /// newcomer. A connection with a head in hand is never the victim.
    /// </summary>
    private bool EvictOldestIdle()
    {
        var victim = _connections
            .Where(kv => !kv.Value.HeadReceived)
            .OrderBy(kv => kv.Value.AcceptedUtc)
            .Select(kv => kv.Key)
            .FirstOrDefault();
        if (victim is null) return false;
        CloseQuietly(victim);
        // The evicted handler's own finally also calls TryRemove and Close; both calls tolerate
        // repeats.
        _connections.TryRemove(victim, out _);
        return true;
    }

    private async Task HandleConnectionAsync(Socket socket, Connection connection, CancellationToken ct)
    {
        try
        {
            using var stream = new NetworkStream(socket, ownsSocket: false);

            // One budget, two phases: a connection that never completes a head is
            // reclaimed at HeadTimeout; the whole request is bounded by ReadTimeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ReadTimeout covers the whole read and the write. HeadTimeout, passed separately,
            // limits only the wait for the first bytes.
            timeout.CancelAfter(ReadTimeout);

            var request = await MinimalHttpRequestReader.ReadAsync(
                stream,
                timeout.Token,
                head =>
                {
                    // HeadReceived is set before the body verdict, so a connection whose head is
                    // in hand is protected from eviction even if its body is then discarded.
                    connection.HeadReceived = true;
                    return WantsBody(head);
                },
                HeadTimeout);

            var status = Route(request);
            // A null status means the read was abandoned, so nothing is written back.
            if (status is null) return;   // No client remains to answer.

            var body = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status.Value.ToString(CultureInfo.InvariantCulture)} {ReasonPhrase(status.Value)}\r\n" +
                "Content-Type: application/json\r\n" +
                "Content-Length: 2\r\n" +
                "Connection: close\r\n" +
                "\r\n" +
                "{}");
            await stream.WriteAsync(body, timeout.Token);
            await stream.FlushAsync(timeout.Token);

            // FIN after the response so the shell's socket reads EOF instead of RST.
            try { socket.Shutdown(SocketShutdown.Send); }
            catch (SocketException) { /* Peer vanished right after reading; nothing to lose. */ }
        }
        catch (OperationCanceledException)
        {
            // Read timeout, reclaimed head window, or shutdown: drop the connection unanswered.
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // Peer reset: a normal mid-request abort.
        }
        catch (Exception e)
        {
            _logger.LogDebug("OTLP receiver: request failed ({Error})", e.GetType().Name);
        }
    }

    /// <summary>The head-time verdict: does this request's body warrant a read?</summary>
    private bool WantsBody(HttpRequestHead head)
    {
        if (!string.Equals(head.Method, "POST", StringComparison.Ordinal)
            || !head.Path.EndsWith("/v1/logs", StringComparison.Ordinal))
            return false;
        var token = head.Header("x-zensavex-token")?.Trim();
        // An empty or whitespace-only token never reaches the store lookup.
        return token is { Length: > 0 } && _store.IsKnownToken(token);
    }

    /// <summary>
    /// Maps a read outcome to a response status — or null for a connection that has no
    /// client left to answer. 200 means "handled", never "more"; nothing is retried.
    /// </summary>
    private int? Route(HttpReadResult request)
    {
        switch (request.Outcome)
        {
            case HttpReadOutcome.Abandon:
                return null;

            case HttpReadOutcome.Malformed:
                return 400;

            case HttpReadOutcome.TooLarge:
                _logger.LogDebug("OTLP receiver: body over the cap");
                return 413;
        }

        var head = request.Head!;
        var path = head.Path;

        if (!string.Equals(head.Method, "POST", StringComparison.Ordinal))
            return 404;

        // Other signals arrive if a shell ever points all signals at this endpoint.
        if (path.EndsWith("/v1/metrics", StringComparison.Ordinal) ||
            path.EndsWith("/v1/traces", StringComparison.Ordinal))
            return 200;

        if (!path.EndsWith("/v1/logs", StringComparison.Ordinal))
            return 404;

        var token = head.Header("x-zensavex-token")?.Trim();

        // The body was drained but never parsed, or there is no known token — the same
        // verdict WantsBody gave at head time.
        if (request.BodyDiscarded || string.IsNullOrEmpty(token) || !_store.IsKnownToken(token))
        {
            // Stray traffic: dropped; the transcript scan still yields usage.
            _logger.LogDebug("OTLP receiver: dropped a batch without a known launch token");
            return 200;
        }

        List<ClaudeApiRequestEvent> events;
        try
        {
            // token! is safe from the null check above. Parse errors map to 400, and nothing is
            // recorded from a batch that failed to parse.
            events = OtlpLogsJsonParser.Parse(request.Body, token!, DateTime.UtcNow, out var skipped);
            _logger.LogDebug(
                "OTLP receiver: {Bytes} bytes, {Events} api_request events, {Skipped} without a session",
                request.Body.Length, events.Count, skipped);
        }
        catch (JsonException e)
        {
            _logger.LogDebug(
                "OTLP receiver: unreadable body ({Error} at byte {Position})",
                e.GetType().Name, e.BytePositionInLine);
            return 400;
        }
        catch (InvalidOperationException e)
        {
            _logger.LogDebug(
                "OTLP receiver: unreadable body ({Error})",
                e.GetType().Name);
            return 400;
        }

        _store.Record(events);
        return 200;
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        404 => "Not Found",
        413 => "Content Too Large",
        _ => "Status",
    };

    // -----------------------------------------------------------------------
    // Shutdown
    // -----------------------------------------------------------------------

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Setting _stopping and stopping the listener first makes a pending accept fail, and the
        // accept loop reads that failure as a break.
        _stopping = true;
        StopListener();

        // Cancel in-flight handlers, then give them the drain budget before closing
        // whatever remains.
        try { _handlerCts?.Cancel(); }
        catch (ObjectDisposedException) { }

        // Handlers are snapshotted once, so connections accepted after this point are not waited
        // for; the sweep below closes them anyway.
        var handlers = _connections.Values.Select(c => c.Handler).ToArray();
        if (handlers.Length > 0)
        {
            // Whichever comes first wins: all handlers finishing or DrainBudget. The Delay ignores
            // the host's token, so the drain is never cut short by it.
            await Task.WhenAny(Task.WhenAll(handlers), Task.Delay(DrainBudget, CancellationToken.None));
        }
        // Closing sockets unblocks any handler still reading, so it ends through its IOException
        // or ObjectDisposedException catch.
        foreach (var socket in _connections.Keys.ToArray()) CloseQuietly(socket);
        await base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        _stopping = true;
        StopListener();
        // The handler token source exists only if ExecuteAsync reached a bound listener. Otherwise
        // it is null and skipped.
        _handlerCts?.Dispose();
        base.Dispose();
    }

    private void StopListener()
    {
        try { _listener?.Stop(); } catch { }
    }

    private static void CloseQuietly(Socket socket)
    {
        try { socket.Close(); } catch { }
    }

    /// <summary>Per-connection bookkeeping: when it was accepted and whether a head is in hand.</summary>
    private sealed class Connection
    {
        public Connection(DateTime acceptedUtc)
        {
            AcceptedUtc = acceptedUtc;
            // Handler starts as a completed task, so shutdown can await a connection caught
            // between registration and Task.Run assignment.
            Handler = Task.CompletedTask;
        }

        public DateTime AcceptedUtc { get; }

        /// <summary>Set once the request head arrives — the connection has spoken and is not evictable.</summary>
        public volatile bool HeadReceived;

        public Task Handler { get; set; }
    }
}

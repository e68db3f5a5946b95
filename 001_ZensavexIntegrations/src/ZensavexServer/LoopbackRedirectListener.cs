/*
 * Binds a TCP listener on the first usable loopback host at a port the OS picks, then serves a
 * minimal HTTP/1.x endpoint that takes one GET on the redirect path. Listen checks the path, tries
 * the hosts in order and hands the started listener to Redirect, whose constructor starts the
 * accept loop at once. Each connection is served on its own task under a ten-second deadline. The
 * first matching request completes a shared TaskCompletionSource; later ones only get an
 * acknowledgement page. DisposeAsync stops the loop, releases the socket and cancels the wait if
 * no callback arrived.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.ZensavexServer;

/// <summary>Captures the ADO authorization code on a random loopback port and resolves
/// exactly once, whichever request arrives first.</summary>
/// <remarks>
/// The hosts are tried in the given order; only <c>127.0.0.1</c> and <c>[::1]</c> are bound,
/// never a wildcard address. The host in the URI is always the one that was bound.
/// </remarks>
public sealed class LoopbackRedirectListener : ILoopbackRedirectListener {
  /// <summary>
  /// Asked once per recognised host before binding; returning false skips that host. The public
  /// constructor allows every host.
  /// </summary>
  private readonly Func<string, bool> _canBind;

  public LoopbackRedirectListener() : this(_ => true) {}

  internal LoopbackRedirectListener(Func<string, bool> canBind) {
    _canBind = canBind ?? throw new ArgumentNullException(nameof(canBind));
  }

  public ILoopbackRedirect Listen(IReadOnlyList<string> hosts, string path) {
    ArgumentNullException.ThrowIfNull(hosts);
    // The request path is later compared exactly with the text before '?', so "/callback" passes
    // while "callback" or "/callback?x=1" is rejected.
    if (string.IsNullOrEmpty(path) || !path.StartsWith('/') || path.Contains('?') || path.Contains('#')) {
      throw new ArgumentException("The redirect path is an absolute path without a query.", nameof(path));
    }
    // Holds the most recent bind failure so the final exception carries it; stays null when no
    // host was even attempted.
    Exception? cause = null;
    foreach (var host in hosts) {
      var ip = host switch {
        "127.0.0.1" => IPAddress.Loopback,
        "[::1]" => IPAddress.IPv6Loopback,
        _ => null,
      };
      // Only the two literal strings are recognised, so "localhost" or "::1" without brackets is
      // skipped silently.
      if (ip is null || !_canBind(host)) continue;
      // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once Start
      // succeeds.
      var listener = new TcpListener(ip, 0);
      try {
        listener.Start();
      } catch (SocketException ex) {
        // Releases the failed socket before the next host is tried.
        listener.Dispose();
        cause = ex;
        continue;
      }
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      return new Redirect(listener, new Uri($"http://{host}:{port}{path}", UriKind.Absolute), path);
    }
    // Reached for an empty list or when every host was skipped or failed to bind.
    throw new InvalidOperationException("Zensavex could not listen on a loopback address for the sign-in.", cause);
  }

  private sealed class Redirect : ILoopbackRedirect, IAsyncDisposable {
    private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(10);
    private const int MaxHeadBytes = 8192;

    private readonly TcpListener _listener;
    private readonly string _path;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting WaitAsync does not run inline inside
    /// ServeAsync before the response is written.
    /// </summary>
    private readonly TaskCompletionSource<LoopbackCallback> _callback =
      new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _acceptLoop;
    private int _disposed;

    public Redirect(TcpListener listener, Uri redirectUri, string path) {
      _listener = listener;
      _path = path;
      RedirectUri = redirectUri;
      _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public Uri RedirectUri { get; }

    /// <summary>
    /// The caller's token cancels only this wait. The listener keeps running until DisposeAsync.
    /// </summary>
    public Task<LoopbackCallback> WaitAsync(CancellationToken cancellationToken = default) =>
      _callback.Task.WaitAsync(cancellationToken);

    public async ValueTask DisposeAsync() {
      // Only the first call goes on; concurrent or repeated calls return at once.
      if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
      // Cancelling and then stopping the listener unblocks AcceptTcpClientAsync, and the loop
      // exits through its catch.
      await _stop.CancelAsync();
      _listener.Stop();
      try { await _acceptLoop; } catch { /* already stopped */ }
      _listener.Dispose();
      _stop.Dispose();
      // This has no effect if a callback already won. Otherwise pending waiters see a
      // cancellation.
      _callback.TrySetCanceled();
    }

    private async Task AcceptLoopAsync() {
      while (!_stop.IsCancellationRequested) {
        TcpClient client;
        try {
          client = await _listener.AcceptTcpClientAsync(_stop.Token);
        } catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) {
          return;
        }
        // Serving is not awaited, so a slow client cannot hold up accepting others; ServeAsync
        // catches its expected failures itself.
        _ = Task.Run(() => ServeAsync(client));
      }
    }

    private async Task ServeAsync(TcpClient client) {
      using (client)
      using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token)) {
        // Linked to _stop, so disposal also cuts off requests still being read or answered.
        deadline.CancelAfter(ReadDeadline);
        try {
          var stream = client.GetStream();
          var head = await ReadHeadAsync(stream, deadline.Token);
          if (head is null) return;

          // "GET /callback?code=abc&state=x HTTP/1.1" splits into exactly three parts; a target
          // containing a raw space fails this check.
          var startLine = head.Split("\r\n")[0].Split(' ');
          if (startLine.Length != 3 || !startLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) {
            await RespondAsync(stream, 400, "Bad Request", "Zensavex could not read this request.", deadline.Token);
            return;
          }

          var target = startLine[1];
          var queryAt = target.IndexOf('?', StringComparison.Ordinal);
          var requestPath = queryAt < 0 ? target : target[..queryAt];

          // The path is checked before the method, so a POST to another path gets 404, not 405.
          if (!string.Equals(requestPath, _path, StringComparison.Ordinal)) {
            await RespondAsync(stream, 404, "Not Found", "Nothing here.", deadline.Token);
            return;
          }

          if (!string.Equals(startLine[0], "GET", StringComparison.Ordinal)) {
            await RespondAsync(stream, 405, "Method Not Allowed", "Nothing here.", deadline.Token);
            return;
          }

          var query = ParseQuery(queryAt < 0 ? string.Empty : target[(queryAt + 1)..]);
          var callback = new LoopbackCallback(requestPath, query);
          // False when an earlier request already completed the task; the first result is kept.
          var won = _callback.TrySetResult(callback);
          await RespondAsync(stream, 200, "OK", won
            ? "Return to Zensavex to finish signing in. You can close this tab."
            : "Zensavex already received this sign-in. You can close this tab.", deadline.Token);
        } catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException) {
          // read deadline or a client hang-up: this request goes away, the listener does not
          return;
        }
      }
    }

    /// <summary>Reads the request head or nothing. Bodies are not read: there are none to take.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken) {
      var buffer = new byte[MaxHeadBytes];
      var length = 0;
      // Without a blank line within 8192 bytes the head is abandoned and the connection closes
      // with no response.
      while (length < buffer.Length) {
        var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
        if (read == 0) return null;
        length += read;
        var text = Encoding.ASCII.GetString(buffer, 0, length);
        if (text.Contains("\r\n\r\n", StringComparison.Ordinal)) return text;
      }
      return null;
    }

    private static async Task RespondAsync(
      NetworkStream stream, int status, string reason, string message, CancellationToken cancellationToken) {
      var body =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Zensavex</title></head>" +
        "<body style=\"font-family:-apple-system,Segoe UI,sans-serif;margin:3em;color:#222\">" +
        "<p>" + WebUtility.HtmlEncode(message) + "</p></body></html>";
      // Content-Length must count encoded UTF-8 bytes, not characters.
      var payload = Encoding.UTF8.GetBytes(body);
      var head =
        $"HTTP/1.1 {status} {reason}\r\n" +
        "Content-Type: text/html; charset=utf-8\r\n" +
        $"Content-Length: {payload.Length}\r\n" +
        "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n" +
        "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'\r\n" +
        "X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
      await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken);
      await stream.WriteAsync(payload, cancellationToken);
      await stream.FlushAsync(cancellationToken);
    }

    /// <summary>Every parameter, in order. Duplicated parameters are left for
    /// higher-level correlation to reject; hiding them here would mask tampering.</summary>
    private static List<KeyValuePair<string, string>> ParseQuery(string query) {
      var pairs = new List<KeyValuePair<string, string>>();
      // "code=a%20b&flag&&x=" gives ("code","a b"), ("flag",""), ("x",""). The empty segment is
      // dropped, and UrlDecode also turns '+' into a space.
      foreach (var raw in query.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
        var equals = raw.IndexOf('=', StringComparison.Ordinal);
        var key = equals < 0 ? raw : raw[..equals];
        var value = equals < 0 ? string.Empty : raw[(equals + 1)..];
        pairs.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(key), WebUtility.UrlDecode(value)));
      }
      return pairs;
    }
  }
}

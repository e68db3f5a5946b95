using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using Porta.Pty;

namespace Zensavex.App.Services;

/// <summary>
/// Creates a remote (cloud) Claude Code session by running
/// <c>claude --cloud "&lt;description&gt;"</c> on a private ConPTY and reading the
/// session URL it prints. The session itself runs remotely and persists after the
/// launch ends; the process is killed as soon as the result line appears, or when the
/// output ends or the wait times out, which surfaces as an error that says whatever the
/// CLI printed.
/// </summary>
public sealed class ClaudeCloudSessionLauncher : IClaudeCloudSessionLauncher
{
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    private readonly Func<string, string?> _locate;
    private readonly TimeSpan _timeout;

    public ClaudeCloudSessionLauncher()
        : this(AgentCliLocator.Locate, Timeout)
    {
    }

    /// <summary>Test seam — injects the CLI locator and the wait budget.</summary>
    internal ClaudeCloudSessionLauncher(Func<string, string?> locate, TimeSpan timeout)
    {
        _locate = locate;
        _timeout = timeout;
    }

    public async Task<CloudSessionRef> CreateAsync(
        string repoPath, string description, string? claudeConfigDir = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("A cloud session needs a task description.", nameof(description));

        var cliPath = _locate("claude")
            ?? throw new InvalidOperationException(
                "Claude Code was not found. Install Claude Code, then try again.");

        var outputLock = new object();
        var output = new StringBuilder();
        var opts = BuildPtyOptions(cliPath, repoPath, description, claudeConfigDir);

        // The trust answer is sent from the reader loop itself.
        var pty = await PtyProvider.SpawnAsync(opts, cancellationToken);
        var readEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var resultSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var trustAnswered = false;
        var capturedPty = pty;
        _ = Task.Run(async () =>
        {
            var bytes = new byte[8192];
            // Two spare chars leave room for a surrogate pair completed from bytes the decoder
            // held back from the previous read.
            var chars = new char[bytes.Length + 2];
            // A stateful decoder keeps a multi-byte UTF-8 character that is split across two reads
            // intact instead of producing replacement characters.
            var decoder = Encoding.UTF8.GetDecoder();
            try
            {
                while (true)
                {
                    var n = await capturedPty.ReaderStream.ReadAsync(bytes, 0, bytes.Length, CancellationToken.None);
                    if (n <= 0) break;
                    string snapshot;
                    lock (outputLock)
                    {
                        // Decoding happens under the lock so the decoder state and the builder
                        // always advance together.
                        var charCount = decoder.GetChars(bytes, 0, n, chars, 0);
                        output.Append(chars, 0, charCount);
                        snapshot = output.ToString();
                    }

                    // Once the result is seen, reading continues only to drain the pipe until the
                    // process is killed; no further prompt answers or parsing are needed.
                    if (resultSeen.Task.IsCompleted) continue;
                    // The whole transcript is rechecked each read because the prompt text can
                    // arrive split across reads; the flag makes sure ENTER is sent at most once.
                    if (!trustAnswered && ClaudeCloudCreateOutput.SeesTrustPrompt(snapshot))
                    {
                        trustAnswered = true;
                        // Answer the "trust this folder?" prompt with ENTER.
                        var enter = new byte[] { 0x0D };
                        capturedPty.WriterStream.Write(enter, 0, enter.Length);
                        capturedPty.WriterStream.Flush();
                    }
                    // TrySetResult keeps repeated matches on later reads harmless.
                    if (ClaudeCloudCreateOutput.TryParse(snapshot) is not null) resultSeen.TrySetResult();
                }
            }
            catch
            {
                // The master stream throws once the process is killed or dies; the
                // output read so far is all there will ever be.
            }
            finally
            {
                readEnded.TrySetResult();
            }
        }, CancellationToken.None);

        try
        {
            // Whichever of result, end of output or timeout comes first ends the wait;
            // cancellation also ends the delay, and the next line turns it into an
            // OperationCanceledException.
            var done = await Task.WhenAny(resultSeen.Task, readEnded.Task, Task.Delay(_timeout, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();

            string captured;
            lock (outputLock) captured = output.ToString();

            // The transcript is parsed again here rather than trusting which task won, so a result
            // line that arrived together with the end of output or just before the timeout still
            // succeeds.
            if (ClaudeCloudCreateOutput.TryParse(captured) is { } parsed) return parsed;

            if (done == readEnded.Task)
                throw new InvalidOperationException(
                    ClaudeCloudCreateOutput.ErrorTail(captured) ?? "The Claude CLI did not report a cloud session.");

            // With a two-minute budget this reads "120 seconds".
            var waitedSeconds = _timeout.TotalSeconds.ToString("0");
            var tail = ClaudeCloudCreateOutput.ErrorTail(captured);
            throw new InvalidOperationException(
                $"Creating the cloud session took longer than {waitedSeconds} seconds."
                + (tail is null ? string.Empty : $" Last output: {tail}"));
        }
        finally
        {
            // The process is killed on every path, success included, because the remote session
            // does not depend on the local CLI staying alive.
            var doomed = pty;
            // Kill and Dispose run on the thread pool so a blocking ConPTY teardown does not stall
            // the caller's context.
            await Task.Run(() =>
            {
                try { doomed.Kill(); }
                catch
                {
                    // Already exited — nothing to stop.
                }
                try { doomed.Dispose(); }
                catch
                {
                    // Best effort.
                }
            });
        }
    }

    /// <summary>
    /// Builds a ConPTY launch. On Windows a CLI shim (<c>claude.cmd</c>) cannot be the
    /// ConPTY target: ConPTY parses its "command" as an *executable file name* and
    /// fails. The shim is launched through cmd with a hand-built verbatim command line.
    /// </summary>
    internal static PtyOptions BuildPtyOptions(string cliPath, string repoPath, string description, string? claudeConfigDir = null)
    {
        var (app, args, verbatim) = BuildInvocation(
            cliPath,
            description,
            OperatingSystem.IsWindows(),
            Environment.GetEnvironmentVariable("ComSpec"));

        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
        {
            // Ordinal keys can hold both "Path" and "PATH"; ApplyPath overwrites the first key
            // matching PATH in any case so the augmented value is the one used.
            if (kv.Key is string k && kv.Value is string v) env[k] = v;
        }

        ApplyPath(env, CliInstaller.BuildAugmentedPath());
        env["TERM"] = "xterm-256color";
        // Set to empty so a value inherited from an app tab does not tie this process to that tab.
        env["ZENSAVEX_TAB_ID"] = string.Empty;
        AgentGitEnvironment.ApplyToPtyOverlay(env, repoPath, folderSessionsRoot: null, standaloneRoot: null, OperatingSystem.IsWindows());
        ClaudeProfileEnvironment.Apply(env, claudeConfigDir);

        return new PtyOptions
        {
            App = app,
            CommandLine = args,
            VerbatimCommandLine = verbatim,
            Cwd = repoPath,
            Environment = env,
            Cols = 120,
            Rows = 40,
        };
    }

    /// <summary>Pure invocation shape, exposed for tests.</summary>
    internal static (string App, string[] Args, bool Verbatim) BuildInvocation(
        string cliPath, string description, bool isWindows, string? comspec)
    {
        if (isWindows && (cliPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || cliPath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)))
        {
            // Line breaks and double quotes would break the cmd command line: line
            // breaks become spaces and a single quote stands in for a double quote.
            // cmd expands %NAME% even inside quotes, so every percent sign is followed
            // by an empty substring expansion that keeps it literal.
            var prompt = description.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'')
                .Replace("%", "%%cd:~,%");
            return (comspec ?? "cmd.exe",
                new[] { $"/d /s /c \"\"{cliPath}\" --cloud \"{prompt}\"\"" },
                true);
        }

        // Outside cmd the description is passed as its own argument, so no escaping is applied.
        return (cliPath, new[] { "--cloud", description }, false);
    }

    internal static void ApplyPath(IDictionary<string, string> env, string augmentedPath)
    {
        string? existing = null;
        foreach (var key in env.Keys)
        {
            if (key.Equals("PATH", StringComparison.OrdinalIgnoreCase))
            {
                // On Windows the variable may be stored as "Path"; overwrite that
                // entry rather than adding a second one.
                existing = key;
                break;
            }
        }
        env[existing ?? "PATH"] = augmentedPath;
    }
}

/// <summary>
/// Pure extraction over the transcript of <c>claude --cloud</c>. ANSI is stripped
/// first; the result line wraps around the terminal width, so parsing works on a copy
/// with spaces and tabs removed — the id charset contains no whitespace.
/// </summary>
internal static partial class ClaudeCloudCreateOutput
{
    // CSI sequences, OSC sequences such as the window title, charset selections,
    // keypad and cursor-save escapes, and the remaining C0 controls.
    [GeneratedRegex(
        "\\x1b\\[[0-9;?<>=]*[A-Za-z]|\\x1b\\][^\\x07\\x1b]*(\\x07|\\x1b\\\\)|\\x1b[()][A-Z0-9]|\\x1b[=>78]|[\\x00-\\x08\\x0b-\\x1f]")]
    private static partial Regex AnsiAndControls();

    // A session id is session_ followed by 8 to 64 letters or digits, read from the
    // session URL, or from the teleport hint when no URL is present.
    [GeneratedRegex(@"https://claude\.ai/code/(session_[A-Za-z0-9]{8,64})")]
    private static partial Regex SessionUrl();

    /// <summary>
    /// The collapsed text has no spaces, so "--teleport session_x" appears here as
    /// "--teleportsession_x".
    /// </summary>
    [GeneratedRegex(@"--teleport(session_[A-Za-z0-9]{8,64})")]
    private static partial Regex TeleportHint();

    internal static string StripAnsi(string text) => AnsiAndControls().Replace(text, string.Empty);

    private static string Collapsed(string text)
    {
        var stripped = StripAnsi(text);
        // Removing spaces and tabs rejoins a URL that the terminal wrapped at 120 columns, since
        // the id charset has no whitespace.
        return stripped.Replace(" ", string.Empty).Replace("\t", string.Empty);
    }

    internal static bool SeesTrustPrompt(string text) =>
        Collapsed(text).Contains("trustthisfolder", StringComparison.OrdinalIgnoreCase);

    internal static CloudSessionRef? TryParse(string text)
    {
        var stripped = Collapsed(text);

        // The transcript may carry the result line more than once; the last match wins.
        var id = LastGroup(SessionUrl(), stripped) ?? LastGroup(TeleportHint(), stripped);
        // The URL is rebuilt from the id, so an id found only through the teleport hint still
        // yields a link.
        return id is null ? null : new CloudSessionRef(id, $"https://claude.ai/code/{id}");
    }

    private static string? LastGroup(Regex regex, string text)
    {
        string? last = null;
        foreach (System.Text.RegularExpressions.Match match in regex.Matches(text))
            last = match.Groups[1].Value;
        return last;
    }

    /// <summary>
    /// The human half of a failure message: the transcript with ANSI stripped and
    /// carriage returns treated as line breaks, reduced to its last non-empty line.
    /// Prefers the last line that contains "Error:".
    /// </summary>
    internal static string? ErrorTail(string text)
    {
        string? last = null;
        string? errorLine = null;
        // Carriage returns count as line breaks because spinners and redraws overwrite the same
        // line with a bare CR.
        foreach (var raw in StripAnsi(text).Replace("\r", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            last = line;
            if (line.Contains("Error:", StringComparison.OrdinalIgnoreCase)) errorLine = line;
        }
        // Returns null only when the transcript has no visible text at all; callers then fall back
        // to a generic message.
        return errorLine ?? last;
    }
}

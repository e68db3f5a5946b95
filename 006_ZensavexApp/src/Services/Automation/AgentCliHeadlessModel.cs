using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// The headless model over a coding agent the person already signed in to: one
/// non-interactive turn per request, answering a schema Zensavex pins.
/// </summary>
/// <remarks>
/// <para>
/// The agent brings the credential the person already has, so Zensavex stores no provider key
/// and needs no provider account.
/// </para>
/// <para>
/// <b>Claude Code first, Codex second.</b> A request naming no engine asks Claude Code and
/// falls back to Codex only when Claude Code is not installed or not signed in; any other
/// Claude Code outcome is the answer.
/// </para>
/// <para>
/// <b>Long text stays off the command line where it can.</b> The prompt arrives on stdin, and
/// the system prompt and Codex's schema are written to content-addressed files under the setup
/// root, so concurrent runs share one file each.
/// </para>
/// </remarks>
public sealed partial class AgentCliHeadlessModel : IHeadlessModel
{
    // Engines Zensavex asks.
    internal const string Claude = "claude";
    internal const string Codex = "codex";

    /// <summary>
    /// The cap on captured output passed to every real run: 4 * 1024 * 1024 = 4,194,304 characters.
    /// </summary>
    internal const int MaxOutputChars = 4 * 1024 * 1024;

    // The Claude options ladder (see AskClaudeAsync): this rung and above leave the system prompt off.
    internal const int LowestRung = 2;

    private readonly IAutomationPaths _paths;
    private readonly Func<string, string?> _locate;
    private readonly HeadlessCliRun _run;
    private readonly ILogger _logger;
    /// <summary>
    /// The rung later calls start from. It only rises, and an external run neither reads nor moves
    /// it.
    /// </summary>
    private int _claudeRung;

    // The settings-sources flag for an external run. Empty means "no user, project, or local
    // settings at all".
    internal const string NoSettingSources = "--setting-sources=";

    // The settings layer an external run adds: hooks off.
    internal const string ExternalSettings = """{"disableAllHooks":true}""";

    /// <summary>
    /// The public constructor wires the real locator and runner, and passes MaxOutputChars through
    /// to every run.
    /// </summary>
    public AgentCliHeadlessModel(IAutomationPaths paths, ILogger<AgentCliHeadlessModel>? logger = null)
        : this(paths, AgentCliLocator.Locate,
               (invocation, timeout, ct) =>
                   AgentCliRunner.RunAsync(invocation, timeout, MaxOutputChars, ct),
               logger)
    {
    }

    /// <summary>
    /// Tests and other callers can supply their own locator and runner. A null paths, locator or
    /// runner throws at once.
    /// </summary>
    internal AgentCliHeadlessModel(IAutomationPaths paths, Func<string, string?> locate,
        HeadlessCliRun run, ILogger? logger = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _locate = locate ?? throw new ArgumentNullException(nameof(locate));
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _logger = logger ?? NullLogger.Instance;
    }

    // Whether Codex can run sandboxed on this computer; a webhook's run refuses Codex where it
    // cannot.
    internal Func<bool> CodexSandboxAvailable { get; init; } =
        static () => !OperatingSystem.IsWindows();

    /// <summary>
    /// Asks the locator afresh on every read, so an install or uninstall shows up without a new
    /// instance. Claude wins when both engines are present.
    /// </summary>
    public string? AvailableEngine =>
        _locate(Claude) is not null ? Claude :
        _locate(Codex) is not null ? Codex :
        null;

    /// <summary>
    /// Lists the engines in the same preference order as AvailableEngine, with at most two entries,
    /// and is rebuilt on every read.
    /// </summary>
    public IReadOnlyList<string> InstalledEngines
    {
        get
        {
            var installed = new List<string>(2);
            if (_locate(Claude) is not null) installed.Add(Claude);
            if (_locate(Codex) is not null) installed.Add(Codex);
            return installed;
        }
    }

    public async Task<HeadlessModelResponse> AskAsync(HeadlessModelRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request may name its own engine, and then only that engine answers it. A request
        // naming no engine keeps the order below: Claude first, Codex only as a fallback.
        if (request.External)
        {
            // The external check comes first, so an external request that also names an Engine
            // goes by its Harness and ignores Engine.
            return await AskExternalAsync(request, ct).ConfigureAwait(false);
        }
        if (!string.IsNullOrWhiteSpace(request.Engine))
        {
            return await AskPinnedAsync(request, request.Engine.Trim(), ct).ConfigureAwait(false);
        }

        var claudePath = _locate(Claude);
        HeadlessModelResponse? claudeOutcome = null;
        if (claudePath is not null)
        {
            // The default path passes no model, so a request's Model is only honoured when the
            // request pins an engine or is external.
            claudeOutcome = await AskClaudeAsync(claudePath, request, model: null, ct).ConfigureAwait(false);

            // A failure that says Codex WOULD help — Claude is absent or signed out — falls
            // through. Anything else — an answer, a timeout, a run that could not start — is
            // terminal: a second engine may cost real usage.
            if (claudeOutcome.Failure is not (HeadlessModelFailure.CliMissing or HeadlessModelFailure.NotLoggedIn))
            {
                return claudeOutcome;
            }
        }

        var codexPath = _locate(Codex);
        if (codexPath is not null)
        {
            _logger.LogInformation(
                "Headless model: asking Codex ({Purpose}); Claude was {Reason}",
                request.Purpose ?? "-",
                claudeOutcome is null ? "not installed" : "not signed in");
            return await AskCodexAsync(codexPath, request, model: null, ct).ConfigureAwait(false);
        }

        // When Codex is missing too, a signed-out Claude outcome is reported rather than "not
        // installed".
        return claudeOutcome ?? new HeadlessModelResponse(
            null, Claude, HeadlessModelFailure.CliMissing,
            "Neither Claude Code nor Codex is installed.");
    }

    // A pinned command is the whole answer: naming Codex never falls through to Claude, and
    // naming Claude never silently becomes Codex either.
    private async Task<HeadlessModelResponse> AskPinnedAsync(
        HeadlessModelRequest request, string engine, CancellationToken ct)
    {
        // A blank or whitespace model becomes null, and then no model flag is passed.
        var model = Clean(request.Model);
        if (string.Equals(engine, Codex, StringComparison.OrdinalIgnoreCase))
        {
            var codex = _locate(Codex);
            return codex is not null
                ? await AskCodexAsync(codex, request, model, ct).ConfigureAwait(false)
                : new HeadlessModelResponse(null, Codex, HeadlessModelFailure.CliMissing,
                    "Codex is not installed.");
        }
        if (string.Equals(engine, Claude, StringComparison.OrdinalIgnoreCase))
        {
            var claude = _locate(Claude);
            return claude is not null
                ? await AskClaudeAsync(claude, request, model, ct).ConfigureAwait(false)
                : new HeadlessModelResponse(null, Claude, HeadlessModelFailure.CliMissing,
                    "Claude Code is not installed.");
        }
        // Any other engine name is an Error rather than NotInstalled.
        return new HeadlessModelResponse(null, Claude, HeadlessModelFailure.Failed,
            $"Zensavex asks Claude Code or Codex; “{engine}” is not offered for this.");
    }

    // A webhook's run. The request carries the harness chosen for the endpoint, and the run is
    // NEVER replaced by the other engine. Claude runs with no setting sources and hooks off;
    // Codex runs without MCP servers, web search or a notify program, and is refused where it
    // cannot be sandboxed.
    private async Task<HeadlessModelResponse> AskExternalAsync(
        HeadlessModelRequest request, CancellationToken ct)
    {
        // Only those two engines answer this run; anything else is refused before either CLI
        // starts.
        var wantsCodex = string.Equals(request.Harness?.Trim(), Codex, StringComparison.OrdinalIgnoreCase);
        if (!wantsCodex
            && !string.IsNullOrWhiteSpace(request.Harness)
            && !string.Equals(request.Harness.Trim(), Claude, StringComparison.OrdinalIgnoreCase))
        {
            return new HeadlessModelResponse(null, Claude, HeadlessModelFailure.Failed,
                $"A webhook's run uses Claude or Codex; “{request.Harness}” is not offered for it.");
        }

        if (wantsCodex)
        {
            if (!CodexSandboxAvailable())
            {
                // An unsandboxed Codex is exactly what a webhook's run must never reach.
                return new HeadlessModelResponse(null, Codex, HeadlessModelFailure.Failed,
                    "Codex cannot be sandboxed on this computer, and a webhook's run never runs it unsandboxed.");
            }
            var cli = _locate(Codex);
            return cli is not null
                ? await AskCodexAsync(cli, request, Clean(request.Model), ct).ConfigureAwait(false)
                : new HeadlessModelResponse(null, Codex, HeadlessModelFailure.CliMissing,
                    "Codex is not installed.");
        }

        var claude = _locate(Claude);
        return claude is not null
            ? await AskClaudeAsync(claude, request, Clean(request.Model), ct).ConfigureAwait(false)
            : new HeadlessModelResponse(null, Claude, HeadlessModelFailure.CliMissing,
                "Claude Code is not installed.");
    }

    private async Task<HeadlessModelResponse> AskClaudeAsync(
        string cliPath, HeadlessModelRequest request, string? model, CancellationToken ct)
    {
        // The system prompt is written to a content-addressed file under the setup root.
        var instructionsFile = Persist(Path.Combine(_paths.SetupRoot, "prompts"), request.Instructions, ".md");
        var configDir = ClaudePaths.ProfileConfigDirectory(request.ClaudeConfigDir);
        // An external run always starts at rung 0, so it runs with every restricting flag. A
        // refused option makes it fail instead of dropping flags.
        var rung = request.External ? 0 : Volatile.Read(ref _claudeRung);
        AgentCliResult result;
        while (true)
        {
            var args = BuildClaudeArgs(rung, instructionsFile, request.ResponseSchemaJson,
                request.External, model);

            // From the lowest rung on the system prompt is no longer an argument, so the
            // instructions ride the message instead.
            var message = rung >= LowestRung
                ? request.Instructions.Trim() + "\n\n" + request.Prompt
                : request.Prompt;

            try
            {
                result = await _run(
                    new AgentCliInvocation(cliPath, args, ConfigDirectory: configDir,
                        WorkingDirectory: WorkingDirectory(), RedirectStdInput: true, StandardInput: message),
                    request.Timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return Timeout(Claude, request);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                // Installed but refusing to start is an error, not a reason to try Codex.
                _logger.LogWarning(ex, "Headless model: Claude could not be run ({Purpose})", request.Purpose ?? "-");
                return new HeadlessModelResponse(null, Claude, HeadlessModelFailure.Failed,
                    "Claude Code could not be run.");
            }

            // A refused option moves one rung down, and the move is remembered for the
            // instance's lifetime rather than re-learned per call. An external run never moves.
            if (result.ExitCode == 0 || !string.IsNullOrWhiteSpace(result.StdOut)
                || !UnknownOption().IsMatch(result.StdErr) || rung >= LowestRung
                || request.External)
            {
                break;
            }
            rung++;
            // Monotonic per instance: two runs may probe the rungs concurrently, and a plain
            // write could lose one advance to the other's stale read.
            Volatile.Write(ref _claudeRung, Math.Max(Volatile.Read(ref _claudeRung), rung));
            _logger.LogWarning("Headless model: Claude refused an option; retrying with fewer flags (rung {Rung})", rung);
        }
        return ReadClaude(result);
    }

    /// <summary>
    /// The argument list for one Claude invocation.
    /// </summary>
    /// <remarks>
    /// Rung 0 passes everything; rung 1 drops the schema; from <see cref="LowestRung"/> on the
    /// system-prompt file and the tool and session options are dropped too.
    /// </remarks>
    internal static IReadOnlyList<string> BuildClaudeArgs(
        int rung, string instructionsFile, string schemaJson, bool external = false, string? model = null)
    {
        var args = new List<string>
        {
            "-p", // --print: the prompt arrives on stdin; the answer leaves as one JSON document
            "--output-format", "json",
        };

        var modelName = Clean(model);
        if (modelName is not null)
        {
            // The model flag goes in at every rung, so a bad model id is never taken for a refused
            // option.
            args.AddRange(new[] { "--model", modelName });
        }

        if (rung < LowestRung)
        {
            // The system prompt rides a FILE.
            args.AddRange(new[]
            {
                "--system-prompt-file", instructionsFile,
                "--tools", "", // no tools at all
                "--disable-slash-commands",
                "--strict-mcp-config", // only MCP servers named on the command line
                "--no-session-persistence", // one-shot; no transcript left behind
            });
        }

        // The external flags are added at every rung, and an external run never leaves rung 0
        // anyway.
        if (external)
        {
            // A webhook's run reads no user, project or local settings and runs no hooks.
            args.AddRange(new[] { NoSettingSources, "--settings", ExternalSettings });
        }

        if (rung == 0)
        {
            // The schema is passed inline.
            args.AddRange(new[] { "--json-schema", schemaJson });
        }
        return args;
    }

    /// <summary>
    /// Reads Claude's <c>--output-format json</c> document. A bad model id or an expired login
    /// still lands as a document with a non-zero exit and no <c>structured_output</c>, so the
    /// exit code and <c>is_error</c> decide whether a document is an answer.
    /// </summary>
    internal static HeadlessModelResponse ReadClaude(AgentCliResult result)
    {
        // Only the first JSON object in stdout is parsed, so any text printed before or after it
        // is ignored.
        JsonDocument? document = null;
        try
        {
            var firstObject = FirstJsonObject(result.StdOut);
            if (firstObject is not null)
            {
                document = JsonDocument.Parse(firstObject);
            }
        }
        catch (JsonException)
        {
            document = null;
        }

        using (document)
        {
            if (document is null)
            {
                // With no document, sign-in wording is checked first, so a signed-out run with a
                // non-zero exit still reads as NotSignedIn. That lets the caller fall back to
                // Codex.
                return LooksSignedOut(result.StdErr) || LooksSignedOut(result.StdOut)
                    ? new HeadlessModelResponse(null, Claude, HeadlessModelFailure.NotLoggedIn, "Claude Code is not signed in.")
                    : result.ExitCode != 0
                    ? new HeadlessModelResponse(null, Claude, HeadlessModelFailure.Failed, ExitDetail("Claude Code", result))
                    : new HeadlessModelResponse(null, Claude, HeadlessModelFailure.BadOutput, "Claude Code printed no answer.");
            }

            var root = document.RootElement;
            var isError = root.TryGetProperty("is_error", out var isErrorEl) && isErrorEl.ValueKind == JsonValueKind.True;
            var resultText = root.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.String
                ? resultEl.GetString()
                : null;

            // Either signal alone marks a failure, even when structured_output is present.
            if (isError || result.ExitCode != 0)
            {
                return LooksSignedOut(resultText) || LooksSignedOut(result.StdErr)
                    ? new HeadlessModelResponse(null, Claude, HeadlessModelFailure.NotLoggedIn, "Claude Code is not signed in.")
                    : new HeadlessModelResponse(null, Claude, HeadlessModelFailure.Failed,
                        $"Claude Code could not answer ({(root.TryGetProperty("subtype", out var subtype) && subtype.ValueKind == JsonValueKind.String ? subtype.GetString() : null) ?? "error"}).");
            }

            // With --json-schema the CLI answers in `structured_output`; otherwise the first
            // JSON object in the result text is taken.
            if (root.TryGetProperty("structured_output", out var structured) && structured.ValueKind == JsonValueKind.Object)
            {
                return new HeadlessModelResponse(structured.GetRawText(), Claude, HeadlessModelFailure.None, null);
            }

            // Falls back to the first object inside the result text, which covers replies wrapped
            // in code fences or prose.
            var fromResult = FirstJsonObject(resultText);
            return fromResult is not null
                ? new HeadlessModelResponse(fromResult, Claude, HeadlessModelFailure.None, null)
                : new HeadlessModelResponse(null, Claude, HeadlessModelFailure.BadOutput, "Claude Code answered without the JSON Zensavex asked for.");
        }
    }

    private async Task<HeadlessModelResponse> AskCodexAsync(
        string cliPath, HeadlessModelRequest request, string? model, CancellationToken ct)
    {
        var schemaFile = Persist(Path.Combine(_paths.SetupRoot, "schemas"), request.ResponseSchemaJson, ".json");
        Directory.CreateDirectory(_paths.TmpRoot);
        // A fresh GUID name gives each run its own output file, so concurrent runs never read each
        // other's answer.
        var outFile = Path.Combine(_paths.TmpRoot, $"headless-{Guid.NewGuid():N}.txt");
        // Codex gets no separate system-prompt option here, so the instructions lead the message,
        // separated from the prompt by a blank line.
        var input = request.Instructions.Trim() + "\n\n" + request.Prompt;

        try
        {
            AgentCliResult result;
            try
            {
                result = await _run(
                    new AgentCliInvocation(cliPath, BuildCodexArgs(schemaFile, outFile, request.External, model),
                        WorkingDirectory: WorkingDirectory(), RedirectStdInput: true, StandardInput: input),
                    request.Timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return Timeout(Codex, request);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                _logger.LogWarning(ex, "Headless model: Codex could not be run ({Purpose})", request.Purpose ?? "-");
                return new HeadlessModelResponse(null, Codex, HeadlessModelFailure.Failed,
                    "Codex could not be run.");
            }

            // A run that wrote no file yields null, and ReadCodex then falls back to the exit code
            // and console text.
            var last = File.Exists(outFile) ? await File.ReadAllTextAsync(outFile, ct).ConfigureAwait(false) : null;
            return ReadCodex(result, last, input);
        }
        finally
        {
            // Runs on every path, including timeouts and failed starts. A failed delete is
            // swallowed so it cannot replace the real response.
            try { File.Delete(outFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* swept by tmp policy */ }
        }
    }

    internal static IReadOnlyList<string> BuildCodexArgs(
        string schemaFile, string outFile, bool external = false, string? model = null)
    {
        var args = new List<string>
        {
            "exec",
            "--ephemeral", // no session file: the model run is one-shot
            "--skip-git-repo-check", // the run lives in Zensavex's directory, which may be no repository
            "-s", "read-only",
        };

        // A webhook's run overrides the normal path's defaults: no MCP servers, no web search,
        // and no notify program.
        if (external)
        {
            args.AddRange(new[] { "-c", "mcp_servers={}", "-c", "tools.web_search=false", "-c", "notify=[]" });
        }

        // --output-schema pins the reply shape; -o writes the last message to a file.
        args.AddRange(new[] { "--output-schema", schemaFile, "-o", outFile });

        var modelName = Clean(model);
        if (modelName is not null)
        {
            args.AddRange(new[] { "-m", modelName });
        }

        // `codex exec -` reads the prompt from stdin.
        args.Add("-");
        return args;
    }

    internal static HeadlessModelResponse ReadCodex(AgentCliResult result, string? lastMessage, string? input = null)
    {
        // A JSON object in the last-message file is the answer even when the exit code is
        // non-zero.
        var fromFile = FirstJsonObject(lastMessage);
        if (fromFile is not null)
        {
            return new HeadlessModelResponse(fromFile, Codex, HeadlessModelFailure.None, null);
        }

        // Auth failures show in the console: strip the echoed input first, so words in the
        // prompt are not mistaken for a sign-in message.
        if (string.IsNullOrWhiteSpace(lastMessage)
            && (LooksSignedOut(WithoutEcho(result.StdErr, input)) || LooksSignedOut(WithoutEcho(result.StdOut, input))))
        {
            return new HeadlessModelResponse(null, Codex, HeadlessModelFailure.NotLoggedIn, "Codex is not signed in.");
        }
        return result.ExitCode != 0
            ? new HeadlessModelResponse(null, Codex, HeadlessModelFailure.Failed, ExitDetail("Codex", result))
            : new HeadlessModelResponse(null, Codex, HeadlessModelFailure.BadOutput,
                "Codex answered without the JSON Zensavex asked for.");
    }

    /// <summary>
    /// The first balanced top-level JSON object in <paramref name="text"/>, tolerating code
    /// fences and surrounding prose. Scans brace depth while honouring JSON strings, so a brace
    /// inside a string cannot close the object early.
    /// </summary>
    internal static string? FirstJsonObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Every '{' is tried as a start in turn. For "see {a} then {\"k\":1}", the candidate "{a}"
        // fails to parse, and the scan then yields {"k":1}.
        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            var depth = 0;
            var inString = false;
            for (var i = start; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    // Skips the character after a backslash, so an escaped quote such as \" does
                    // not end the string.
                    if (c == '\\') { i++; }
                    else if (c == '"') { inString = false; }
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') { depth++; continue; }
                if (c != '}') { continue; }
                // Only the brace that brings the depth back to zero closes a candidate. Inner
                // objects are part of it.
                if (--depth != 0) { continue; }

                var candidate = text[start..(i + 1)];
                try
                {
                    using var document = JsonDocument.Parse(candidate);
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        return candidate;
                    }
                }
                catch (JsonException)
                {
                    // Well-formed in shape but not valid JSON (unquoted keys, single quotes).
                    // A later object may still be real JSON, so move on rather than concluding
                    // there is none.
                }
                // A balanced candidate that is not a JSON object ends this start either way. Text
                // that never balances runs to the end of the string, and the next '{' is then
                // tried.
                break;
            }
        }
        return null;
    }

    private static HeadlessModelResponse Timeout(string engine, HeadlessModelRequest request) =>
        new(null, engine, HeadlessModelFailure.Timeout,
            $"{(engine == Codex ? "Codex" : "Claude Code")} did not answer within {request.Timeout.TotalSeconds:0} seconds.");

    private static string ExitDetail(string cli, AgentCliResult result) =>
        UnknownOption().IsMatch(result.StdErr)
            ? $"{cli} is too old for this request (it refused an option)."
            : $"{cli} exited with code {result.ExitCode}.";

    // Null or empty text is never evidence of a signed-out engine.
    private static bool LooksSignedOut(string? text) => text is { Length: > 0 } && SignedOut().IsMatch(text);

    // Removes every echo of the trimmed input from the output, so the auth check does not count
    // the words of the prompt. Empty output or input leaves the output as it is.
    private static string? WithoutEcho(string? output, string? input)
    {
        if (output is not { Length: > 0 } || input is not { Length: > 0 })
        {
            return output;
        }

        var captured = input.Trim();
        // The comparison is ordinal and case-sensitive, and every occurrence is removed. A
        // whitespace-only input leaves the output unchanged.
        return captured is { Length: > 0 } ? output.Replace(captured, "", StringComparison.Ordinal) : output;
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // The run's working directory: never the user's project folder. Created on demand.
    private string WorkingDirectory()
    {
        var path = Path.Combine(_paths.SetupRoot, "cwd");
        Directory.CreateDirectory(path);
        return path;
    }

    // Content-addressed under `folder`: one file per distinct content, shared by concurrent runs.
    private static string Persist(string folder, string content, string extension)
    {
        Directory.CreateDirectory(folder);
        // The name is the first 12 hex characters of the SHA-256 of the UTF-8 content, which is 48
        // bits. Identical content always maps to the same file.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)))[..12];
        var path = Path.Combine(folder, name + extension);
        // An existing file is reused as it stands, with no rewrite and no comparison.
        if (File.Exists(path))
        {
            return path;
        }

        // A fresh temp file per writer: two runs persisting the same content concurrently can
        // otherwise share one tmp path and overwrite each other's half-written bytes. The
        // rename is guarded too — concurrent writers must never leave the temp behind.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Written without a byte-order mark, so a reader sees exactly the content that was hashed.
        File.WriteAllText(temp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            // Overwrite is allowed because every concurrent writer of this path carries the same
            // bytes.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp no longer exists. This branch only cleans up when
            // the move threw, and the exception still propagates.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
        return path;
    }

    [GeneratedRegex("unknown option", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnknownOption();

    /// <summary>
    /// Matches "/login" and words such as "log in", "logged in", "not logged", "authentication",
    /// "unauthorised" or "401", in any case. That is why the echoed prompt has to be removed before
    /// Codex's console is checked.
    /// </summary>
    [GeneratedRegex(@"/login\b|\b(?:log ?in|logged in|not logged|authenticat\w*|unauthori[sz]ed|401)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SignedOut();
}

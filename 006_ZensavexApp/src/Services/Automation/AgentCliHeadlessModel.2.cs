/*
 * Asks a locally installed agent CLI for a JSON answer and turns what it prints into a
 * HeadlessModelResponse. AskAsync tries Claude first and moves to Codex only when Claude is not
 * located or its answer is classed as signed out. The Claude path passes its instructions through
 * a file named by content and retries with fewer flags when the CLI rejects an option. The lowest
 * rung reached is kept in a field shared across calls, so later calls start there. The Codex path
 * writes the schema to a file and reads the answer back from a per-call output file that it
 * deletes afterwards. Both paths extract answers with FirstJsonObject and spot sign-in trouble
 * with the SignedOut regex.
 */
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
/// <see cref="IHeadlessModel"/> backed by the user's own Claude Code or Codex CLI. Zensavex holds no
/// model key and opens no extra OAuth window: each engine reads its own sign-in. Claude is asked
/// first; Codex is the fallback, used when Claude is not installed or is signed out.
/// </summary>
public sealed class AgentCliHeadlessModel : IHeadlessModel
{
    /// <summary>
    /// Engine names passed to the locator and reported as Engine in every response.
    /// </summary>
    internal const string Claude = "claude";
    internal const string Codex = "codex";

    /// <summary>
    /// Output cap in characters, 4 × 1024 × 1024, handed to AgentCliRunner.RunAsync by the public
    /// constructor.
    /// </summary>
    internal const int MaxOutputChars = 4 * 1024 * 1024;

    /// <summary>
    /// The last rung of the Claude retry ladder: at this rung the instructions file and the
    /// lockdown flags are dropped, and no further retry is made.
    /// </summary>
    internal const int LowestRung = 2;

    /// <summary>
    /// Matched against stderr both to trigger a Claude retry and to word the exit detail.
    /// </summary>
    private static readonly Regex UnknownOption = new("unknown option", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches, for example, "/login", "log in", "login", "logged in", "not logged", any word
    /// starting "authenticat", "unauthorised" or "unauthorized", and a standalone "401".
    /// </summary>
    private static readonly Regex SignedOut = new(
        @"/login\b|\b(?:log ?in|logged in|not logged|authenticat\w*|unauthori[sz]ed|401)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly IAutomationPaths _paths;
    private readonly Func<string, string?> _locate;
    private readonly HeadlessCliRun _run;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared by all calls on this instance; it only ever rises, from 0 up to LowestRung, and is
    /// read and written with Volatile.
    /// </summary>
    private int _claudeRung;

    /// <summary>
    /// Wires the real locator and runner; tests use the internal constructor to inject fakes.
    /// </summary>
    public AgentCliHeadlessModel(IAutomationPaths paths, ILogger<AgentCliHeadlessModel>? logger = null)
        : this(
            paths,
            AgentCliLocator.Locate,
            (invocation, timeout, ct) => AgentCliRunner.RunAsync(invocation, timeout, MaxOutputChars, ct),
            logger)
    {
    }

    internal AgentCliHeadlessModel(
        IAutomationPaths paths,
        Func<string, string?> locate,
        HeadlessCliRun run,
        ILogger? logger = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _locate = locate ?? throw new ArgumentNullException(nameof(locate));
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Reports which engine AskAsync would try first; it checks only that a CLI is located, not
    /// that it is signed in.
    /// </summary>
    public string? AvailableEngine =>
        _locate(Claude) is not null ? Claude :
        _locate(Codex) is not null ? Codex :
        null;

    public async Task<HeadlessModelResponse> AskAsync(HeadlessModelRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Holds Claude's failed response so it can still be returned when Codex is absent; it
        // stays null only when Claude was not located, which also picks the wording of the log
        // line.
        HeadlessModelResponse? notSignedIn = null;

        if (_locate(Claude) is { } claudePath)
        {
            notSignedIn = await AskClaudeAsync(claudePath, request, ct).ConfigureAwait(false);
            // Success, timeout, CannotStart and EmptyAnswer all end the call here; only an install
            // or sign-in failure lets Codex try.
            if (notSignedIn.Failure is not (HeadlessModelFailure.NotInstalled or HeadlessModelFailure.NotSignedIn))
            {
                return notSignedIn;
            }
        }

        if (_locate(Codex) is { } codexPath)
        {
            _logger.LogInformation(
                "Headless model: asking Codex ({Purpose}); Claude was {Reason}",
                request.Purpose ?? "-",
                notSignedIn is null ? "not installed" : "not signed in");

            return await AskCodexAsync(codexPath, request, ct).ConfigureAwait(false);
        }

        // If Claude was located but signed out and Codex is absent, the caller gets Claude's
        // NotSignedIn response, not NotInstalled.
        return notSignedIn ?? new HeadlessModelResponse(
            AnswerJson: null, Engine: Claude, HeadlessModelFailure.NotInstalled,
            "Neither Claude Code nor Codex is installed.");
    }

    private async Task<HeadlessModelResponse> AskClaudeAsync(
        string cliPath,
        HeadlessModelRequest request,
        CancellationToken ct)
    {
        // Identical instructions hash to the same file name, so repeated requests reuse one file.
        var instructionsFile = Persist(Path.Combine(_paths.SetupRoot, "prompts"), request.Instructions, ".md");
        // Starting from the remembered rung means that once one call has been downgraded, later
        // calls skip the flags that failed.
        var rung = Volatile.Read(ref _claudeRung);

        while (true)
        {
            var args = BuildClaudeArgs(rung, instructionsFile, request.ResponseSchemaJson);

            // From the rung where the instructions file is no longer passed, the instructions
            // lead the prompt instead.
            var stdin = rung >= LowestRung
                ? request.Instructions.Trim() + "\n\n" + request.Prompt
                : request.Prompt;

            AgentCliResult result;
            try
            {
                result = await _run(new AgentCliInvocation(cliPath, args, null, WorkingDirectory(), true, stdin), request.Timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // A timeout is returned as is, and AskAsync does not fall back to Codex for it.
                return Timeout(Claude, request);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                _logger.LogWarning(ex, "Headless model: Claude could not be run ({Purpose})", request.Purpose ?? "-");
                return new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.CannotStart, "Claude Code could not be run.");
            }

            // A CLI that dies on a flag it does not know is asked again with fewer flags.
            if (result.ExitCode != 0
                && string.IsNullOrWhiteSpace(result.StdOut)
                && UnknownOption.IsMatch(result.StdErr)
                && rung < LowestRung)
            {
                // Example: rung 0 fails with "unknown option", so rung 1 drops --json-schema; if
                // that fails too, rung 2 also drops the instructions file and lockdown flags, and
                // any failure there goes to ReadClaude.
                rung++;
                // Max keeps a concurrent call that has already gone further from pulling the
                // shared rung back down.
                Volatile.Write(ref _claudeRung, Math.Max(Volatile.Read(ref _claudeRung), rung));
                _logger.LogWarning("Headless model: Claude refused an option; retrying with fewer flags (rung {Rung})", rung);
                continue;
            }

            return ReadClaude(result);
        }
    }

    /// <summary>The flags for a rung. Rung 0 is the strictest; each retry gives one up.</summary>
    internal static IReadOnlyList<string> BuildClaudeArgs(int rung, string instructionsFile, string schemaJson)
    {
        // Present at every rung: print mode and a JSON envelope on stdout.
        var args = new List<string> { "-p", "--output-format", "json" };

        if (rung < 2)
        {
            // Passed at rungs 0 and 1 only; "--tools" is given an empty value.
            args.AddRange(["--system-prompt-file", instructionsFile, "--tools", "", "--disable-slash-commands", "--strict-mcp-config", "--no-session-persistence"]);
        }

        if (rung == 0)
        {
            // Only rung 0 forces a schema; without it the answer arrives as text, which ReadClaude
            // recovers with FirstJsonObject.
            args.AddRange(["--json-schema", schemaJson]);
        }

        return args;
    }

    /// <summary>
    /// Classifies in a fixed order: no envelope, then error envelope, then structured_output, then
    /// JSON inside the result text.
    /// </summary>
    internal static HeadlessModelResponse ReadClaude(AgentCliResult result)
    {
        JsonDocument? envelope = null;
        try
        {
            // FirstJsonObject skips any text before the envelope and returns only a span that
            // already parsed as an object.
            var first = FirstJsonObject(result.StdOut);
            if (first is not null)
            {
                envelope = JsonDocument.Parse(first);
            }
        }
        catch (JsonException)
        {
            envelope = null;
        }

        // A null envelope is allowed here; the envelope is disposed on every return path below.
        using (envelope)
        {
            if (envelope is null)
            {
                if (LooksSignedOut(result.StdErr) || LooksSignedOut(result.StdOut))
                {
                    return new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.NotSignedIn, "Claude Code is not signed in.");
                }

                // No envelope and a nonzero exit counts as CannotStart, with detail from
                // ExitDetail; a clean exit with no envelope counts as EmptyAnswer.
                return result.ExitCode != 0
                    ? new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.CannotStart, ExitDetail("Claude Code", result))
                    : new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.EmptyAnswer, "Claude Code printed no answer.");
            }

            var root = envelope.RootElement;
            // Only a literal JSON true counts; a missing field or any other value means no error.
            var isError = root.TryGetProperty("is_error", out var flag) && flag.ValueKind == JsonValueKind.True;

            // Kept apart from the structured output: the envelope's `result` field is the human
            // prose around the answer, and it is the one place to look when the CLI only talks.
            var modelText = root.TryGetProperty("result", out var textProperty) && textProperty.ValueKind == JsonValueKind.String
                ? textProperty.GetString()
                : null;

            // Checked before structured_output, so an error envelope never yields an answer even
            // if it carries one.
            if (isError || result.ExitCode != 0)
            {
                if (LooksSignedOut(modelText) || LooksSignedOut(result.StdErr))
                {
                    return new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.NotSignedIn, "Claude Code is not signed in.");
                }

                var subtype = root.TryGetProperty("subtype", out var subtypeValue) && subtypeValue.ValueKind == JsonValueKind.String
                    ? subtypeValue.GetString()
                    : null;

                // With no string subtype the message reads "Claude Code could not answer (error)."
                return new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.CannotStart, "Claude Code could not answer (" + (subtype ?? "error") + ").");
            }

            // With a schema present the CLI returns the answer as an object here.
            if (root.TryGetProperty("structured_output", out var structured)
                && structured.ValueKind == JsonValueKind.Object)
            {
                // The object's raw JSON text becomes AnswerJson unchanged.
                return new HeadlessModelResponse(structured.GetRawText(), Engine: Claude);
            }

            // No usable structured block: the answer is whatever JSON the model wrote as its
            // text.
            var fromText = FirstJsonObject(modelText);

            return fromText is not null
                ? new HeadlessModelResponse(AnswerJson: fromText, Engine: Claude)
                : new HeadlessModelResponse(AnswerJson: null, Engine: Claude, HeadlessModelFailure.EmptyAnswer, "Claude Code answered without the JSON Zensavex asked for.");
        }
    }

    private async Task<HeadlessModelResponse> AskCodexAsync(
        string cliPath,
        HeadlessModelRequest request,
        CancellationToken ct)
    {
        // Schemas are stored by content hash, like the Claude instructions, so identical schemas
        // share one file.
        var schemaFile = Persist(Path.Combine(_paths.SetupRoot, "schemas"), request.ResponseSchemaJson, ".json");
        Directory.CreateDirectory(_paths.TmpRoot);

        // A fresh GUID per call keeps concurrent Codex runs from writing to the same output file.
        var outFile = Path.Combine(_paths.TmpRoot, $"headless-{Guid.NewGuid():N}.txt");

        try
        {
            AgentCliResult result;
            try
            {
                // Codex has no retry ladder: the instructions always lead the prompt on stdin.
                result = await _run(
                    new AgentCliInvocation(
                        cliPath,
                        BuildCodexArgs(schemaFile, outFile),
                        null,
                        WorkingDirectory(),
                        true,
                        request.Instructions.Trim() + "\n\n" + request.Prompt),
                    request.Timeout,
                    ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return Timeout(Codex, request);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                _logger.LogWarning(ex, "Headless model: Codex could not be run ({Purpose})", request.Purpose ?? "-");
                return new HeadlessModelResponse(AnswerJson: null, Engine: Codex, HeadlessModelFailure.CannotStart, "Codex could not be run.");
            }

            // A missing file becomes null, which ReadCodex treats as no answer.
            var lastMessage = File.Exists(outFile)
                ? await File.ReadAllTextAsync(outFile, ct).ConfigureAwait(false)
                : null;

            return ReadCodex(result, lastMessage);
        }
        finally
        {
            // The last message is how the answer is read back; once it has been read, the file
            // is no longer needed.
            try
            {
                // Runs on every exit from the outer try, including timeout, CannotStart and
                // cancellation.
                File.Delete(outFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    internal static IReadOnlyList<string> BuildCodexArgs(string schemaFile, string outFile) =>
        [
            "exec",
            "--ephemeral", "--skip-git-repo-check",
            "-s", "read-only",
            "--output-schema", schemaFile,
            "-o", outFile,

            // Instructions and prompt come over stdin together.
            "-",
        ];

    /// <summary>
    /// A JSON object in the last message wins even when the exit code is nonzero or the output
    /// mentions login; sign-out and exit code are consulted only after that.
    /// </summary>
    internal static HeadlessModelResponse ReadCodex(AgentCliResult result, string? lastMessage)
    {
        var fromLastMessage = FirstJsonObject(lastMessage);
        if (fromLastMessage is not null)
        {
            return new HeadlessModelResponse(AnswerJson: fromLastMessage, Engine: Codex);
        }

        if (LooksSignedOut(result.StdErr) || LooksSignedOut(result.StdOut))
        {
            return new HeadlessModelResponse(AnswerJson: null, Engine: Codex, HeadlessModelFailure.NotSignedIn, "Codex is not signed in.");
        }

        return result.ExitCode != 0
            ? new HeadlessModelResponse(AnswerJson: null, Engine: Codex, HeadlessModelFailure.CannotStart, ExitDetail("Codex", result))
            : new HeadlessModelResponse(AnswerJson: null, Engine: Codex, HeadlessModelFailure.EmptyAnswer, "Codex answered without the JSON Zensavex asked for.");
    }

    /// <summary>
    /// Pulls the first complete top-level JSON object out of model prose. A CLI that cannot force
    /// structured output is told the shape in the prompt, and answers with the object in a
    /// paragraph: the first object that parses is the answer, anything else is not.
    /// </summary>
    internal static string? FirstJsonObject(string? text)
    {
        // Null, empty or whitespace-only text yields null at once.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Each '{' is tried in turn as the start of a candidate object.
        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            // Depth counts only braces outside string literals; inString tracks whether the scan
            // is inside quotes.
            var depth = 0;
            var inString = false;

            for (var index = start; index < text.Length; index++)
            {
                var ch = text[index];

                if (inString)
                {
                    if (ch == '\\')
                    {
                        // Skips the escaped character, so a \" inside a string does not end it.
                        index++;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '{')
                {
                    depth++;
                }
                else if (ch == '}' && --depth == 0)
                {
                    // Example: for Here: {"a":"}"} done, the brace inside the string is ignored
                    // and the candidate is {"a":"}"}.
                    var candidate = text[start..(index + 1)];

                    try
                    {
                        using var doc = JsonDocument.Parse(candidate);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            return candidate;
                        }
                    }
                    catch (JsonException)
                    {
                    }

                    // After the first balanced span, parsed or not, the scan moves to the next
                    // '{'; for {x {"a":1}} the outer span fails to parse and the inner {"a":1} is
                    // returned.
                    break;
                }
            }
        }

        // Reached when no balanced span parses as an object, including text whose braces never
        // close.
        return null;
    }

    /// <summary>
    /// Seconds are rounded with no decimals; a 90.4-second timeout is reported as "90 seconds".
    /// </summary>
    private static HeadlessModelResponse Timeout(string engine, HeadlessModelRequest request) => new(
        AnswerJson: null,
        Engine: engine,
        HeadlessModelFailure.TimedOut,
        $"{(engine == Codex ? "Codex" : "Claude Code")} did not answer within {request.Timeout.TotalSeconds:0} seconds.");

    private static string ExitDetail(string cli, AgentCliResult result)
    {
        // A rejected option is reported as the CLI being too old rather than as a bare exit code.
        if (UnknownOption.IsMatch(result.StdErr))
        {
            return cli + " is too old for this request (it refused an option).";
        }

        return $"{cli} exited with code {result.ExitCode}.";
    }

    private static bool LooksSignedOut(string? text) => !string.IsNullOrEmpty(text) && SignedOut.IsMatch(text);

    private string WorkingDirectory()
    {
        // Every run uses the same folder under SetupRoot as its working directory; it is created
        // on demand.
        var folder = Path.Combine(_paths.SetupRoot, "cwd");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Writes <paramref name="content"/> to a file named by what it says, so one file serves every
    /// run that asks the same thing, and no file is ever seen half-written.
    /// </summary>
    private static string Persist(string folder, string content, string extension)
    {
        Directory.CreateDirectory(folder);

        // The name is the first 12 hex characters of the SHA-256 of the UTF-8 content, which is 48
        // bits.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)))[..12];
        var path = Path.Combine(folder, name + extension);

        // An existing file is reused without being rewritten, since the same name stands for the
        // same content.
        if (!File.Exists(path))
        {
            // Each writer uses its own temporary name, so concurrent writers never collide, and
            // the move makes the final file appear whole.
            var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(partial, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            try
            {
                File.Move(partial, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone; if the move failed, the
                // leftover is removed here.
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }

        return path;
    }
}

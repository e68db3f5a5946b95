using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Telemetry;

//
// Decorates every user-initiated Claude session start so its OTel logs export lands in the
// Crucible, without editing any settings file and therefore without disturbing any hook it
// manages.
//
// The OTel variables travel in a `--settings <file>` options file rather than in the shell
// environment, and we never edit or rewrite any *settings.json. That matters beyond tidiness:
// the OTLP headers carry a secret per-launch token.
//
public sealed class ClaudeTelemetryLauncher
{
    internal const string DisableEnvVar = "ZENSAVEX_CLAUDE_OTEL";
    internal const string TokenHeader = "x-zensavex-token";

    private readonly string _launchesDir;
    private readonly IClaudeTelemetryStore _store;
    private readonly Func<Uri?> _logsEndpoint;
    private readonly ILogger<ClaudeTelemetryLauncher> _logger;
    private readonly LoginShellEnvironment? _shellEnvironment;
    private readonly object _gate = new();
    private readonly Dictionary<string, TabLaunch> _byTab = new(StringComparer.Ordinal);
    private volatile bool _enabled = true;

    public ClaudeTelemetryLauncher(
        string launchesDir, IClaudeTelemetryStore store,
        Func<Uri?> logsEndpoint,
        Microsoft.Extensions.Logging.ILogger<ClaudeTelemetryLauncher> logger,
        LoginShellEnvironment? shellEnvironment = null)
    {
        _launchesDir = launchesDir;
        _store = store;
        _logsEndpoint = logsEndpoint;
        _logger = logger;
        _shellEnvironment = shellEnvironment;
        // Starting early lets the login-shell environment be Ready by the first launch; while
        // Pending, launches are skipped, not blocked.
        _shellEnvironment?.Start(); // warm it now, in the background: PTY spawn waits on it

        // Recovery must not depend on the enabled toggle.
        PruneStale();
    }

    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    // Defaulted from the process; tests pin this rather than mutating process environment.
    internal Func<IReadOnlyDictionary<string, string?>> ProcessEnvironment { get; set; } = ReadProcessEnvironment;

    internal Func<string, string?> ReadFile { get; set; } = ReadFileOrNull;

    // Admin-controlled settings (/Library/Application Support/ClaudeCode/..., C:\Program Files\ClaudeCode,
    // /etc/claude-code).
    internal Func<IEnumerable<string>> ManagedSettingsFiles { get; set; } =
        DefaultManagedSettingsFiles;

    public bool Enabled { get => _enabled; set => _enabled = value; }

    //
    // Called for every user-initiated Claude session, before the bytes reach the PTY. Returns the
    // command to spawn.
    //
    // Skip on every doubt, never a rewrite invented out of pattern matching.
    //
    public string Decorate(string command, string worktreePath, string tabKey,
        string? claudeConfigDir)
    {
        // Blank commands and empty tab keys pass through untouched and are neither registered nor
        // tracked.
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrEmpty(tabKey))
        {
            return command;
        }

        try
        {
        lock (_gate)
        {
            if (_byTab.TryGetValue(tabKey, out var existing))
            {
                // Ordinal comparison of the raw command: identical bytes reuse the earlier result,
                // so no new token, launch file or store registration is made.
                if (string.Equals(existing.RawCommand, command, StringComparison.Ordinal))
                {
                    // A reload re-spawns the session with the same bytes; re-decorating would pin a
                    // second launch file.
                    return existing.Result;
                }

                // Same key, different bytes: a fresh process, so the previous launch is retired.
                ForgetTab(tabKey);
            }

            // The store call and map update happen under _gate, so a concurrent Decorate for the
            // same tab can't register two launches.
            var (result, launch) = DecorateCore(command, worktreePath, tabKey, claudeConfigDir);
            // Skipped launches are registered too, so every launch attempt is recorded with its
            // reason.
            _store.RegisterLaunch(launch);
            _byTab[tabKey] = new TabLaunch(command, result);

            // DEBUG: not working is never a user outcome.
            if (launch.Skipped == TelemetrySkipReason.None)
            {
                _logger.LogDebug(
                    "Claude launch {LaunchId} decorated for telemetry", launch.LaunchId);
            }
            else
            {
                _logger.LogDebug(
                    "Claude launch left transcript-based ({Reason})", launch.Skipped);
            }

            return result;
        }
        }
        catch (Exception ex)
        {
            // Telemetry must never prevent returning bytes and then starting claude.
            _logger.LogDebug(
                "Claude telemetry decoration failed ({Error})", ex.GetType().Name);
            // Any failure, including from the store, returns the raw command so the session still
            // starts.
            return command;
        }
    }

    //
    // The tab closed: release the in-memory launch and mark it closed in the store.
    //
    public void TabClosed(string tabKey)
    {
        lock (_gate)
        {
            ForgetTab(tabKey);
        }
    }

    private void ForgetTab(string tabKey)
    {
        _byTab.Remove(tabKey);
        _store.MarkLaunchClosed(tabKey);
    }

    private (string Result, ClaudeTelemetryLaunch Launch) DecorateCore(
        string command, string worktreePath, string tabKey, string? claudeConfigDir)
    {
        // 32 lowercase hex digits with no dashes, used in the launch file name and as a resource
        // attribute.
        string launchId = Guid.NewGuid().ToString("N");

        // One scan classifies everything below, so quote and separator awareness is shared.
        var tokens = ClaudeTelemetryPolicy.Scan(command);
        // Token 0 is the program itself, so only arguments are checked; this flag only annotates
        // the launch record and never causes a skip.
        bool resumed = tokens.Skip(1).Any(t =>
            t.Text is "--resume" or "-r" or "--continue" or "-c" or "--teleport" ||
            t.Text.StartsWith("--resume=", StringComparison.Ordinal) ||
            t.Text.StartsWith("--teleport=", StringComparison.Ordinal));
        string? resumeId = ResumeSessionIdOf(tokens);

        ClaudeTelemetryLaunch Skipped(TelemetrySkipReason reason) =>
            new(launchId, Token: null, worktreePath, tabKey, command, resumed,
                resumeId, UtcNow(), reason);

        // Some other agent, or anything not running Claude: it doesn't get telemetry.
        if (AiHarness.InferKindFromCommandLine(command) != "claude")
        {
            return (command, Skipped(TelemetrySkipReason.NotClaudeLaunch));
        }

        if (ClaudeTelemetryPolicy.IsComposite(command))
        {
            return (command, Skipped(TelemetrySkipReason.CompositeCommand));
        }

        if (ClaudeTelemetryPolicy.StartsWithSubcommand(tokens))
        {
            return (command, Skipped(TelemetrySkipReason.Subcommand));
        }

        // `--cloud` sessions don't run locally.
        if (tokens.Any(t => t.Text == "--cloud" ||
            t.Text.StartsWith("--cloud=", StringComparison.Ordinal)))
        {
            return (command, Skipped(TelemetrySkipReason.CloudSession));
        }

        // Honour an explicit off before the OTLP endpoint is even consulted.
        if (!Enabled)
        {
            return (command, Skipped(TelemetrySkipReason.Disabled));
        }

        var endpoint = _logsEndpoint();
        if (endpoint is null)
        {
            return (command, Skipped(TelemetrySkipReason.NoEndpoint));
        }

        // Effective environment = process env, overridden by the shell environment. A shell
        // environment that is still pending or failed skips the launch.
        var processEnv = new Dictionary<string, string?>(ProcessEnvironment(),
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // With no shell environment this resolves to NotApplicable, which matches no case and
        // leaves the process environment as it is.
        switch (_shellEnvironment?.State ?? LoginShellState.NotApplicable)
        {
            case LoginShellState.Pending:
            case LoginShellState.Failed:
                return (command, Skipped(TelemetrySkipReason.ShellEnvironmentUnavailable));
            case LoginShellState.Ready:
                // Shell values replace process values key by key, using the comparer chosen above,
                // so on Windows a differently cased name overrides the same variable.
                foreach (var (k, v) in _shellEnvironment!.Environment)
                {
                    processEnv[k] = v;
                }

                break;
        }

        // An explicit opt-out through the environment.
        if (processEnv.TryGetValue(DisableEnvVar, out var disabled))
        {
            // Only the value "0", ignoring surrounding whitespace, turns telemetry off; any other
            // value, including empty, leaves it on.
            if (disabled?.Trim() == "0")
            {
                return (command, Skipped(TelemetrySkipReason.Disabled));
            }
        }

        // `--settings` is last-wins, so a second one supersedes anything except one Zensavex
        // manages itself: then refreshing the file is right and appending could escape the quoting.
        var settings = ClaudeTelemetryPolicy.SettingsValues(tokens);
        // A --settings with no value, or one naming any file other than ultracode-settings.json,
        // skips the launch; only Zensavex's own file lets decoration go ahead.
        if (settings.Any(v => v is null || ClaudeTelemetryPolicy.FileNameOf(v) != "ultracode-settings.json"))
        {
            return (command, Skipped(TelemetrySkipReason.SettingsFlagOwnedByUser));
        }

        // A surviving --settings can only be Zensavex's ultracode file, so the options file carries
        // "ultracode": true to keep that setting when its value is replaced.
        var ultracode = settings.Count > 0;

        // Materialised once because the list is used both for the OTel check and for resource
        // attributes.
        var worktreeSettings = SettingsFilesFor(worktreePath, claudeConfigDir)
            .Select(ReadCached)
            .ToList();

        // Managed files come after the user and project files; any of them configuring OTel skips
        // the launch, but they take no part in resource attributes.
        var managedSettings = ManagedSettingsFiles().Select(ReadCached);
        if (ClaudeTelemetryPolicy.UserConfiguresOtel(
                processEnv, worktreeSettings.Concat(managedSettings)))
        {
            // Theirs. Not ours to override, not a misconfiguration worth shouting about.
            return (command, Skipped(TelemetrySkipReason.UserConfiguresOtel));
        }

        // The token lives in the options file we pin, never in the settings file the user edits.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        // Resource attributes: process env first, then the user and project settings env blocks
        // override it. Only the accepted key=value pairs are carried over.
        var acceptedAttributes = ClaudeTelemetryPolicy.AcceptedResourcePairs(
            EffectiveResourceAttributes(processEnv, worktreeSettings));

        // Including the process id keeps file names from different app instances apart; PruneStale
        // matches the `launch-` prefix.
        var launchPath = Path.Combine(
            _launchesDir, $"launch-{Environment.ProcessId}-{launchId}.json");

        if (!ClaudeTelemetryPolicy.IsShellSafePath(
                launchPath, OperatingSystem.IsWindows()))
        {
            // Quoting that path would quote it wrong.
            return (command, Skipped(TelemetrySkipReason.UnsafeLaunchFilePath));
        }

        // File first, then decorate: the command names the file, so the file must never lag it.
        if (!TryWriteLaunchFile(launchPath, BuildLaunchSettings(
                endpoint, token, launchId, acceptedAttributes, ultracode)))
        {
            return (command, Skipped(TelemetrySkipReason.LaunchFileWriteFailed));
        }

        var launch = new ClaudeTelemetryLaunch(launchId, token, worktreePath, tabKey,
            command, resumed, resumeId, UtcNow(), TelemetrySkipReason.None);

        return (SpliceSettingsFlag(command, launchPath), launch);
    }

    // The session id given to `--resume`/`-r`, if any.
    internal static string? ResumeSessionIdOf(IReadOnlyList<ClaudeTelemetryPolicy.Token> tokens)
    {
        for (var i = 1; i < tokens.Count; i++)
        {
            var text = tokens[i].Text;

            if (text.StartsWith("--resume=", StringComparison.Ordinal))
            {
                // The first --resume or -r found decides the result; `--resume=` with a blank
                // value gives null.
                return NonBlankOrNull(text["--resume=".Length..]);
            }

            if (text is "--resume" or "-r")
            {
                // A following token that starts with '-' is taken as the next flag, not an id, so
                // a bare `--resume` yields null.
                return i + 1 < tokens.Count && !tokens[i + 1].Text.StartsWith('-')
                    ? NonBlankOrNull(tokens[i + 1].Text)
                    : null;
            }
        }

        return null;
    }

    internal static string? NonBlankOrNull(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    //
    // Adds `--settings "<path>"`. A second `--settings` is last-wins and would displace the OTel
    // options file; an existing quoted Zensavex ultracode file is the one case where appending is
    // wrong AND unnecessary — Zensavex already owns the flag, so refresh it in place.
    //
    internal static string SpliceSettingsFlag(string command, string path)
    {
        // One scan tracking what can hide a flag-shaped run: quotes.
        char? quote = null;

        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];

            if (quote.HasValue)
            {
                if (c == quote.Value)
                {
                    quote = null;
                }

                continue;
            }

            if (c is '"' or '\'')
            {
                quote = c;
                continue;
            }

            // Only a space outside quotes can start a match, and only the exact form ` --settings
            // "` with a double quote is recognised; an unquoted or single-quoted value falls
            // through to appending.
            if (c == ' ' && string.CompareOrdinal(
                command, i, " --settings \"", 0, " --settings \"".Length) == 0)
            {
                var valueStart = i + " --settings \"".Length;
                var valueEnd = command.IndexOf('"', valueStart);

                if (valueEnd < 0)
                {
                    // With no closing quote the loop stops and the flag is appended at the end
                    // instead of editing a value whose extent is unknown.
                    break; // unterminated — bail cleanly rather than guess
                }

                if (valueEnd > valueStart &&
                    ClaudeTelemetryPolicy.FileNameOf(
                        command[valueStart..valueEnd]) == "ultracode-settings.json")
                {
                    return command[..valueStart] + path + command[valueEnd..];
                }

                i = valueEnd; // skip the whole quoted flag
                continue;
            }
        }

        // Trailing whitespace is trimmed so exactly one space separates the command from the
        // appended flag; the path is wrapped in double quotes, which is why IsShellSafePath must
        // hold first.
        return command.TrimEnd() + " --settings \"" + path + "\"";
    }

    //
    // The options file: an `env` block enabling OTLP/JSON log export to the endpoint, with the
    // launch token as a header and the launch id as a resource attribute.
    //
    internal static string BuildLaunchSettings(Uri endpoint, string token, string launchId,
        string? userPairs, bool ultracode)
    {
        var env = new Dictionary<string, string>
        {
            ["CLAUDE_CODE_ENABLE_TELEMETRY"] = "1",
            ["OTEL_LOGS_EXPORTER"] = "otlp",
            ["OTEL_METRICS_EXPORTER"] = "none",
            ["OTEL_TRACES_EXPORTER"] = "none",
            ["OTEL_EXPORTER_OTLP_LOGS_PROTOCOL"] = "http/json",
            ["OTEL_EXPORTER_OTLP_LOGS_ENDPOINT"] = endpoint.ToString(),
            ["OTEL_EXPORTER_OTLP_LOGS_COMPRESSION"] = "none",
            ["OTEL_EXPORTER_OTLP_LOGS_HEADERS"] =
                TokenHeader + "=" + token,
            // `zensavex.launch_id` rides on every resource log; the user's pairs ride along.
            ["OTEL_RESOURCE_ATTRIBUTES"] =
                "zensavex.launch_id=" + launchId +
                (userPairs is null ? string.Empty : "," + userPairs),
        };

        using var stream = new MemoryStream();

        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();

            if (ultracode)
            {
                writer.WriteBoolean("ultracode", true);
            }

            writer.WriteStartObject("env");

            foreach (var (key, value) in env)
            {
                writer.WriteString(key, value);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // Keys are written in the order they were added to the dictionary; the writer must be
        // disposed first so its buffer is flushed into the stream.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    //
    // The effective OTEL_RESOURCE_ATTRIBUTES: process env first, then each settings text's `env`
    // block in order, a later one overriding an earlier one.
    //
    private static string? EffectiveResourceAttributes(
        IReadOnlyDictionary<string, string?> processEnv, IReadOnlyList<string?> settingsTexts)
    {
        const string key = "OTEL_RESOURCE_ATTRIBUTES";
        // A missing or null process value leaves this null, and a settings layer may then supply
        // one.
        string? effective = processEnv.GetValueOrDefault(key);

        foreach (var text in settingsTexts)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });

                if (ClaudeTelemetryPolicy.EnvOf(doc.RootElement).TryGetValue(key, out var v) &&
                    v is not null)
                {
                    effective = v; // later layer wins
                }
            }
            catch (JsonException)
            {
            }
        }

        return effective;
    }

    // Where the user's own settings can live.
    private static IEnumerable<string> SettingsFilesFor(string worktreePath, string? claudeConfigDir)
    {
        yield return Path.Combine(ClaudePaths.HomeFor(claudeConfigDir), "settings.json");

        if (!string.IsNullOrWhiteSpace(worktreePath))
        {
            yield return Path.Combine(worktreePath, ".claude", "settings.json");
            yield return Path.Combine(worktreePath, ".claude", "settings.local.json");
        }
    }

    // Defaults for the current OS; tests pin ManagedSettingsFiles directly.
    private static IEnumerable<string> DefaultManagedSettingsFiles()
    {
        var dir = OperatingSystem.IsMacOS() ? "/Library/Application Support/ClaudeCode" :
            OperatingSystem.IsWindows() ? @"C:\Program Files\ClaudeCode" : "/etc/claude-code";

        yield return Path.Combine(dir, "managed-settings.json");

        IEnumerable<string> dropIns;

        try
        {
            var dropInDir = Path.Combine(dir, "managed-settings.d");
            // Drop-ins are sorted ordinally so layering is stable across file systems; any I/O
            // error yields none, and the main managed file is still listed.
            dropIns = Directory.Exists(dropInDir)
                ? Directory.EnumerateFiles(dropInDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList()
                : [];
        }
        catch
        {
            dropIns = [];
        }

        foreach (var dropIn in dropIns)
        {
            yield return dropIn;
        }
    }

    // Settings texts cached by path, reread only when the file's last write time changes.
    private readonly Dictionary<string, (DateTime WriteTime, string? Content)> _settingsCache = new(StringComparer.Ordinal);

    private string? ReadCached(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var time = File.GetLastWriteTimeUtc(path);

            // Cache hits need a matching last write time; missing files return null and are not
            // cached. The cache is not locked itself and is used only under _gate.
            if (_settingsCache.TryGetValue(path, out var cached) && cached.WriteTime == time)
            {
                return cached.Content;
            }

            var content = ReadFile(path);
            _settingsCache[path] = (time, content);
            return content;
        }
        catch
        {
            return null;
        }
    }

    // The launch file is written to a unique temp file and then moved over the final name, so two
    // concurrent writes never share a `.tmp` name. On Unix the file is created with mode 0600.
    private static bool TryWriteLaunchFile(string path, string content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".zensavex-" + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew, // refuses a path that already exists
                Access = FileAccess.Write,
                Share = FileShare.None,
            };

            if (!OperatingSystem.IsWindows())
            {
                // Owner read and write only, because the file holds the token; set at creation, so
                // there's no window with wider permissions.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite; // 0600
            }

            using (var stream = new FileStream(tmp, options))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(content);
            }

            // The file appears under its final name whole, so a reader never sees a partial
            // options file.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            return false; // telemetry setup failure must never fail the launch
        }
    }

    //
    // Our own files, so this is bookkeeping rather than recovery. Age is measured from the file's
    // last write: launch files older than MaxLaunchFileAge are swept, and leftover `.tmp` files
    // from a write that died mid-flight go after an hour.
    //
    internal static readonly TimeSpan MaxLaunchFileAge = TimeSpan.FromDays(30);

    internal void PruneStale()
    {
        try
        {
            if (!Directory.Exists(_launchesDir))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(_launchesDir, "launch-*"))
            {
                // A .tmp file matches either rule, so it goes after an hour even though launch
                // files get thirty days; both ages come from the injectable clock.
                if ((file.EndsWith(".tmp", StringComparison.Ordinal) &&
                        UtcNow() - File.GetLastWriteTimeUtc(file) > TimeSpan.FromHours(1)) ||
                    (UtcNow() - File.GetLastWriteTimeUtc(file) > MaxLaunchFileAge))
                {
                    TryDelete(file);
                }
            }
        }
        catch
        {
        }
    }

    private static void TryDelete(string file)
    {
        // A file that is locked or already gone is left for the next sweep.
        try { File.Delete(file); } catch { }
    }

    private static IReadOnlyDictionary<string, string?> ReadProcessEnvironment()
    {
        var dict = new Dictionary<string, string?>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Non-string values become null instead of throwing.
            dict[(string)entry.Key] = entry.Value as string;
        }

        return dict;
    }

    private static string? ReadFileOrNull(string path)
    {
        try { return File.ReadAllText(path); } catch { return null; }
    }

    private sealed record TabLaunch(string RawCommand, string Result);
}

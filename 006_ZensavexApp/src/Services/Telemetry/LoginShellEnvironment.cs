using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// The login shell's environment, and what the login shell resolves the agent CLIs to.
/// <para/>
/// A process launched from the GUI does not inherit what the user's shell sets up, so the shell is
/// run once, off the main thread, and its environment is captured as it printed it. A second probe
/// asks the same shell where each of <see cref="ProbedCommands"/> lives. Nothing waits on either:
/// until a probe settles, or if it fails, callers keep what they already have.
/// </summary>
public sealed class LoginShellEnvironment
{
    private readonly ILogger? _logger;
    /// <summary>
    /// Guards the probe tasks.
    /// </summary>
    private readonly object _gate = new();
    private Task? _probe;
    private Task? _commandsProbe;
    private volatile IReadOnlyDictionary<string, string>? _environment;
    private volatile bool _failed;
    /// <summary>
    /// What the last probe found for each of <see cref="ProbedCommands"/>, by name, or null until
    /// one answer lands. An empty <i>value</i> is the answer "nothing by that name" -- which is
    /// not the same thing as having no answer at all, and is why <see cref="Finds"/> is nullable.
    /// </summary>
    private volatile IReadOnlyDictionary<string, string>? _commands;
    /// <summary>
    /// A stand-in that was decided before it was handed over. It never starts a probe.
    /// </summary>
    private readonly bool _preset;

    public LoginShellEnvironment(ILogger? logger = null) => _logger = logger;

    private LoginShellEnvironment(IReadOnlyDictionary<string, string>? environment, bool failed,
        IReadOnlyDictionary<string, string>? commands)
    {
        _preset = true;
        _environment = environment;
        _failed = failed;
        _commands = commands;
    }

    /// <summary>A shell already decided.</summary>
    internal static LoginShellEnvironment Resolved(IReadOnlyDictionary<string, string> environment,
        IReadOnlyDictionary<string, string>? commands = null) => new(environment, failed: false, commands);

    /// <summary>No shell decided, as far as a launch is concerned.</summary>
    internal static LoginShellEnvironment Unresolved(bool failed) => new(null, failed, null);

    /// <summary>
    /// Pending until a probe finishes; not applicable on Windows unless the value was preset.
    /// </summary>
    public LoginShellState State
    {
        get
        {
            // A preset instance reports its decided state even on Windows, so a launch can be
            // exercised there with a fixed value.
            if (!OperatingSystem.IsWindows() || _preset)
                return _environment switch
                {
                    not null => LoginShellState.Ready,
                    null when _failed => LoginShellState.Failed,
                    _ => LoginShellState.Pending,
                };
            return LoginShellState.NotApplicable;
        }
    }

    /// <summary>The probed environment, or null while there is nothing to report.</summary>
    public IReadOnlyDictionary<string, string>? Environment => _environment;

    /// <summary>
    /// Whether the login shell resolves <paramref name="name"/> to a plain executable path rather than
    /// a wrapper such as an alias or function. <c>null</c> until the probe has answered, or when the
    /// name was not found.
    /// </summary>
    public bool? IsPlainExecutable(string name)
    {
        var commands = _commands;
        // The field is read once into a local so a probe swapping it midway cannot mix two
        // answers.
        if (commands == null || !commands.TryGetValue(name, out var path) || path.Length == 0)
            return null;
        // A leading slash marks a filesystem path; command -v prints a bare name or a definition
        // for an alias, function or builtin, which counts as a wrapper here.
        return path.StartsWith('/');
    }

    /// <summary>
    /// Whether the login shell finds <paramref name="name"/> at all -- plain or wrapped. <c>null</c>
    /// until an answer lands.
    /// </summary>
    public bool? Finds(string name)
    {
        var commands = _commands;
        // Only a present name with an empty path means "not found"; a name missing from the map
        // stays null, as if no answer had landed.
        return commands != null && commands.TryGetValue(name, out var path) ? path.Length > 0 : null;
    }

    /// <summary>
    /// Completes when the environment probe returns, fails, or times out; already completed when no
    /// probe was started.
    /// </summary>
    public Task WhenEnvironmentSettledAsync()
    {
        lock (_gate) return _probe ?? Task.CompletedTask;
    }

    /// <summary>
    /// Asks once more what each of <see cref="ProbedCommands"/> resolves to, and settles after. A probe
    /// already running is returned rather than stacked.
    /// </summary>
    public Task RecheckCommandsAsync()
    {
        if (OperatingSystem.IsWindows() || _preset) return Task.CompletedTask;
        lock (_gate)
        {
            // An unfinished probe is shared, so rapid rechecks run the shell only once at a time.
            if (_commandsProbe is { IsCompleted: false } pending) return pending;
            return _commandsProbe = Task.Run(ProbeCommandsAsync);
        }
    }

    /// <summary>
    /// Starts the probes. Idempotent, and a no-op where there is nothing to read.
    /// </summary>
    public void Start()
    {
        if (OperatingSystem.IsWindows() || _preset) return;
        lock (_gate)
        {
            // The null-coalescing assignment under the lock makes repeated Start calls reuse the
            // first tasks instead of spawning more shells.
            _probe ??= Task.Run(ProbeAsync);
            _commandsProbe ??= Task.Run(ProbeCommandsAsync);
        }
    }

    private static string LoginShell()
        => System.Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } shell ? shell : "/bin/zsh";

    private async Task ProbeAsync()
    {
        try
        {
            // TERM is dumb here so rc files that check the terminal are less likely to print
            // colour or prompts into the captured dump.
            var output = await RunShellAsync(LoginShell(), EnvironmentScript, term: "dumb", colorTerm: null);
            if (output is null) { Fail("the shell did not finish in time"); return; }
            var environment = Parse(output);
            if (environment is null) { Fail("the shell printed no environment"); return; }

            _environment = environment;
            _logger?.LogDebug("Login shell environment read ({Count} variables)", environment.Count);
        }
        catch (Exception ex)
        {
            // The type name only -- never the message, which may hold local file paths.
            Fail(ex.GetType().Name);
        }
    }

    private async Task ProbeCommandsAsync()
    {
        try
        {
            var shell = LoginShell();
            // Not every shell can be asked about a command this way; where it cannot, no lookup is made.
            if (CommandsScriptFor(shell) is not { } script) return;
            // This probe poses as a colour terminal so rc files that only define aliases or
            // functions for such terminals do so, and command -v sees the same wrappers a launched
            // agent would.
            var output = await RunShellAsync(shell, script, term: "xterm-256color", colorTerm: "truecolor");
            if (output is null) { FailCommands("the shell did not finish in time"); return; }
            var commands = ParseCommands(output);
            if (commands is null) { FailCommands("the shell printed no lookups"); return; }

            // A fresh map replaces the old one whole, so readers see either the old or the new
            // answers, never a mix.
            _commands = commands;
            _logger?.LogDebug("Login shell command lookups read ({Commands})", DescribeCommands(commands));
        }
        catch (Exception ex)
        {
            // The type name only -- never the message, which may hold local file paths.
            FailCommands(ex.GetType().Name);
        }
    }

    /// <summary>Runs <paramref name="shell"/> interactively with <paramref name="script"/>, bounded.</summary>
    private static async Task<string?> RunShellAsync(string shell, string script, string term, string? colorTerm)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(shell)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        };
        // Login and interactive, so both the profile and the rc files run. The script is one
        // argument entry.
        foreach (var arg in new[] { "-l", "-i", "-c", script })
            psi.ArgumentList.Add(arg);
        psi.Environment["TERM"] = term;
        if (colorTerm != null)
            psi.Environment["COLORTERM"] = colorTerm;

        using var process = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("the shell did not start");

        // Nothing is written -- closing stdin keeps a prompt that reads from hanging.
        process.StandardInput.Close();

        using var cts = new CancellationTokenSource(Timeout);
        var stdout = process.StandardOutput.ReadToEndAsync(cts.Token);
        // Stderr is read even though it is discarded, so a chatty rc file cannot fill the pipe and
        // stall the shell before it exits.
        var stderr = process.StandardError.ReadToEndAsync(cts.Token); // drained, never shown

        // The wait and both reads share one token, so the whole run is bounded by Timeout; on
        // expiry the tree is killed so child processes started by rc files do not linger.
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            return null;
        }
        return await stdout;
    }

    /// <summary>Records a probe that produced nothing.</summary>
    private void Fail(string why)
    {
        // Only the failure flag is set; an environment read earlier is never cleared, so State
        // keeps reporting Ready once it has been.
        _failed = true;
        _logger?.LogInformation("Could not read the login shell's environment ({Reason}); "
            + "Claude launches stay undecorated", why);
    }

    /// <summary>
    /// Records a commands probe that produced nothing; the previous answer, if any, stays.
    /// </summary>
    private void FailCommands(string why)
    {
        _logger?.LogInformation("Could not ask the login shell what the agent CLIs resolve to ({Reason}); "
            + "startup prompts stay typed", why);
    }

    private static string DescribeCommands(IReadOnlyDictionary<string, string> commands)
        => string.Join(", ", ProbedCommands.Select(name =>
            name + ": " + (!commands.TryGetValue(name, out var path) ? "unknown"
                : path.Length == 0 ? "not found" : path.StartsWith('/') ? "path" : "wrapper")));

    /// <summary>
    /// Reads the environment the probe printed after its marker. Everything above the marker is the
    /// login chain's noise.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? Parse(string output)
    {
        // The marker must stand alone on its line; an rc file echoing it mid-line will not be
        // taken as the start.
        var start = output.IndexOf(Marker + "\n", StringComparison.Ordinal);
        if (start < 0) return null;

        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        // Values are split on NUL, not newline, because env -0 lets values themselves hold
        // newlines.
        foreach (var entry in output[(start + Marker.Length + 1)..].Split('\0'))
        {
            var eq = entry.IndexOf('=');
            // `env -0` ends with a separator; an entry without a name before '=' is skipped.
            if (eq > 0)
                env[entry[..eq]] = entry[(eq + 1)..];
        }
        // An empty dump counts as failure, so Environment is never an empty map.
        return env.Count > 0 ? env : null;
    }

    /// <summary>
    /// Reads what the commands probe reported after its marker into a name → path map. Only names
    /// in <see cref="ProbedCommands"/> are taken, and the first report of each wins.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? ParseCommands(string output)
    {
        var start = output.IndexOf(CommandsMarker + "\n", StringComparison.Ordinal);
        if (start < 0) return null;

        var commands = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in output[(start + CommandsMarker.Length + 1)..].Split('\n'))
        {
            var tab = line.IndexOf('\t');
            // A tab at position 0 or none at all means no name, so noise lines after the marker
            // are skipped.
            if (tab <= 0) continue;
            var name = line[..tab];
            if (!ProbedCommands.Contains(name, StringComparer.Ordinal)) continue;
            // TryAdd keeps the first line, so a name echoed again later by shell noise cannot
            // override the loop's answer.
            commands.TryAdd(name, line[(tab + 1)..]);
        }
        // Unlike Parse, an empty map is returned, which still settles every name to "unknown"
        // rather than null.
        return commands;
    }

    /// <summary>Echoed ahead of the dump, so the start of a captured environment can be found.</summary>
    internal const string Marker = "__ZENSAVEX_SHELL_ENV__";

    /// <summary>
    /// Echoed ahead of the commands probe's lines, for the same reason <see cref="Marker"/> is.
    /// </summary>
    internal const string CommandsMarker = "__ZENSAVEX_SHELL_COMMANDS__";

    /// <summary>
    /// The commands script for the shell at <paramref name="shellPath"/>, or null for a shell that
    /// cannot run it.
    /// </summary>
    internal static string? CommandsScriptFor(string shellPath) => TerminalShell.FlavorOf(shellPath)
        is ShellFlavor.Bash or ShellFlavor.Zsh or ShellFlavor.Fish ? CommandsScript : null;

    internal static readonly IReadOnlyList<string> ProbedCommands =
        AiHarness.All.Select(o => o.BaseCommand).OfType<string>().ToArray();

    /// <summary>
    /// Not readonly, so it can be shortened before a probe starts; each run reads it once when its
    /// token is created.
    /// </summary>
    internal static TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The environment script: the marker, then <c>env -0</c>, NUL-separated.</summary>
    internal static string EnvironmentScript { get; } = $"printf '%s\\n' {Marker}; env -0";

    /// <summary>
    /// The commands script: the marker, then per name one tab-separated line with what
    /// <c>command -v</c> answered.
    /// </summary>
    internal static string CommandsScript { get; } = $"printf '%s\\n' {CommandsMarker}; " +
        $"for n in {string.Join(' ', ProbedCommands)}; do printf '%s\\t%s\\n' \"$n\" \"$(command -v \"$n\" 2>/dev/null)\"; done; " +
        $"exec true";
}

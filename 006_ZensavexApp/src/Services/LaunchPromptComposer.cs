namespace Zensavex.App.Services;

using System.Collections.Concurrent;
using Zensavex.Application.Services;
using Microsoft.Extensions.Logging;

/// <summary>
/// Places a harness launch's resumption prompt so the agent receives its instructions the moment
/// it starts instead of after a typed block of text. Falls back to typed delivery, with a reason,
/// whenever the argument route cannot be used.
/// </summary>
public sealed class LaunchPromptComposer
{
    private readonly ILaunchPromptStore _store;
    private readonly ILogger _logger;
    private readonly Func<string, ShellFlavor> _shellFlavor;
    private readonly Func<string, string?> _commandExtension;
    private readonly Func<string, bool?>? _isPlainExecutable;
    private readonly Func<string>? _terminalPath;
    private readonly ConcurrentDictionary<string, string?> _extensionByLookup
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The composer the program registers: the configured shell's flavour, and a command's extension as
    /// found on PATH.</summary>
    public LaunchPromptComposer(ILaunchPromptStore store, ILogger<LaunchPromptComposer> logger)
        : this(store, logger, shell => TerminalShell.FlavorOf(TerminalShell.ResolveShellApp(shell)),
            name => AgentCliLocator.Locate(name) is { } path ? Path.GetExtension(path) : null)
    {
    }

    internal LaunchPromptComposer(
        ILaunchPromptStore store,
        ILogger logger,
        Func<string, ShellFlavor> shellFlavor,
        Func<string, string?> commandExtension,
        Func<string, bool?>? isPlainExecutable = null,
        Func<string>? terminalPath = null)
    {
        _store = store;
        _logger = logger;
        _shellFlavor = shellFlavor;
        _commandExtension = commandExtension;
        _isPlainExecutable = isPlainExecutable;
        _terminalPath = terminalPath;
    }

    /// <summary>
    /// Place the prompt. Must be called off the UI thread.
    /// </summary>
    public LaunchPrompt Attach(string command, string? prompt, string? windowsShell)
    {
        // A blank or whitespace prompt needs no placement and gets no launch id.
        if (string.IsNullOrWhiteSpace(prompt))
            return new LaunchPrompt(command, null, null, "none");
        string? placedLaunchId = null;
        try
        {
            var shell = _shellFlavor(windowsShell);

            // PowerShell launcher extension of the command's first word, memoised per
            // (terminal path, command word).
            string? commandExtension;
            if (shell is ShellFlavor.WindowsPowerShell or ShellFlavor.PowerShell7)
            {
                var firstWord = FirstToken(command);
                // A whitespace-only command has no first word and no extension to look up.
                commandExtension = firstWord is null
                    ? null
                    : _extensionByLookup.GetOrAdd(
                          (_terminalPath?.Invoke() ?? string.Empty) + '\0' + firstWord,
                          static (_, s) => s.extension(s.name), (extension: _commandExtension, name: firstWord));
            }
            else
                commandExtension = null;

            var plan = HarnessPromptArgument.Plan(command, prompt, shell, commandExtension);
            switch (plan.Delivery)
            {
                case PromptDelivery.None:
                    return new LaunchPrompt(command, null, null, "none");
                case PromptDelivery.Typed:
                    return Typed(command, prompt, plan.Reason, plan.SubmitTypedPrompt);
            }

            // Worked out before any fallback so every later typed result shares one submit rule.
            var runnable = SubmittableWhenTyped(prompt);

            var wrapperReason = WrapperReason(shell, command);
            if (wrapperReason is not null)
                return Typed(command, prompt, wrapperReason, runnable);

            // Writing comes after the wrapper check so a wrapped command never leaves files
            // behind.
            var written = _store.TryWrite(plan.Files);
            if (written is null)
                return Typed(command, prompt, "write-failed", runnable);

            placedLaunchId = written.LaunchId;

            var composed = HarnessPromptArgument.ComposeArgumentCommand(
                command, plan.Kind, shell, written.PathsByVariant);
            if (composed is null)
            {
                // Files were written but no command can reference them, so they are released
                // before falling back.
                Release(written.LaunchId);
                return Typed(command, prompt, "unsafe-path", runnable);
            }

            return new LaunchPrompt(command, prompt, written.LaunchId, "argument")
            {
                ArgumentCommand = composed,
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                "Launch prompt placement failed ({Error}); the prompt stays typed",
                ex.GetType().Name);
            // Frees files already written when a later step threw; a null id makes this a no-op.
            Release(placedLaunchId);
            // On an exception the typed prompt is never auto-submitted.
            return Typed(command, prompt, "error", false);
        }
    }

    /// <summary>Best-effort release of a placed launch prompt.</summary>
    public void Release(string? launchId)
    {
        if (launchId is null) return;
        try
        {
            if (!_store.TryRelease(launchId))
                _logger.LogDebug(
                    "Launch prompt {LaunchId} not released; a later write sweeps it", launchId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                "Launch prompt {LaunchId} release failed ({Error})", launchId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// On the shells checked here, a command whose first word is not a plain executable is
    /// wrapped, so the prompt falls back to typed delivery: "wrapper" when the probe says so,
    /// "wrapper-unknown" when it cannot tell. Null when the argument route may be used.
    /// </summary>
    private string? WrapperReason(ShellFlavor shell, string command)
    {
        // Without a probe, or on the other shells, the wrapper check is skipped and the argument
        // route stays open.
        if (_isPlainExecutable is null || shell is not (ShellFlavor.Cmd or ShellFlavor.GitBash or ShellFlavor.Wsl))
            return null;
        var firstWord = FirstToken(command);
        var plain = firstWord is null ? null : _isPlainExecutable(firstWord);
        // An empty command, or a probe that cannot tell, yields "wrapper-unknown" rather than risk
        // the argument route.
        return plain is true ? null : (plain is false ? "wrapper" : "wrapper-unknown");
    }

    private static LaunchPrompt Typed(string command, string? prompt, string reason, bool submit)
        => new(command, prompt, null, $"typed({reason})")
        {
            SubmitTypedPrompt = submit,
        };

    /// <summary>
    /// Whether a typed prompt should be submitted with Enter. A `!`-prefixed prompt is never
    /// auto-submitted.
    /// </summary>
    private static bool SubmittableWhenTyped(string prompt)
        => !HarnessPromptArgument.NormalizePrompt(prompt).StartsWith('!');

    /// <summary>The resumption command's first word (leading whitespace skipped).</summary>
    private static string? FirstToken(string command)
    {
        var token = command?.TrimStart();
        if (string.IsNullOrEmpty(token)) return null;
        // Only spaces and tabs end the word, so a quoted path with spaces is cut at its first
        // space.
        var end = token.IndexOfAny([' ', '\t']);
        return end < 0 ? token : token[..end];
    }
}

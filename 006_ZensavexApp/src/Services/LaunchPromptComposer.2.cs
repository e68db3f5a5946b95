using System.Collections.Concurrent;

using Zensavex.Application.Services;

using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services;

/// <summary>
/// One launch prompt's setup: the command the caller starts, the prompt, the id that releases the launch's prompt
/// files, and how the prompt is delivered.
/// </summary>
public readonly record struct LaunchPrompt(string Command, string? Prompt, string? LaunchId, string Delivery)
{
    /// <summary>
    /// The command with the written prompt files passed as an argument. Null for every launch whose prompt is not
    /// delivered as an argument.
    /// </summary>
    public string? ArgumentCommand { get; init; }

    /// <summary>
    /// True when a typed prompt line is sent with its trailing Return. False for every Argument launch.
    /// </summary>
    public bool SubmitTypedPrompt { get; init; }
}

/// <summary>
/// Decides and builds one launch prompt's delivery at launch time: a prompt file passed to the command as an
/// argument when the plan accepts it, and a typed line otherwise. Every fallback — an on-path wrapper that cannot be
/// trusted to pass the prompt through, a prompt file that cannot be written, a path that cannot be quoted, or an
/// error — keeps the typed delivery, with the reason recorded.
/// </summary>
public sealed class LaunchPromptComposer
{
    // Per (terminal path, first token) cache of the command extension resolution on a PowerShell surface.
    private readonly ConcurrentDictionary<string, string?> _extensionByLookup =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ILaunchPromptStore _store;
    private readonly ILogger _logger;
    private readonly Func<string, ShellFlavor> _shellFlavor;
    private readonly Func<string, string?> _commandExtension;
    private readonly Func<string, bool?>? _isPlainExecutable;
    private readonly Func<string?>? _terminalPath;

    internal LaunchPromptComposer(
        ILaunchPromptStore store,
        ILogger logger,
        Func<string, ShellFlavor> shellFlavor,
        Func<string, string?> commandExtension,
        Func<string, bool?>? isPlainExecutable = null,
        Func<string?>? terminalPath = null)
    {
        _store = store;
        _logger = logger;
        _shellFlavor = shellFlavor;
        _commandExtension = commandExtension;
        _isPlainExecutable = isPlainExecutable;
        _terminalPath = terminalPath;
    }

    /// <summary>
    /// Decides the launch's prompt delivery and, when an argument delivery applies, writes the prompt files. The
    /// returned <see cref="LaunchPrompt.Command"/> is always the original command; the command that carries the
    /// prompt files is <see cref="LaunchPrompt.ArgumentCommand"/>.
    /// </summary>
    public LaunchPrompt Attach(string command, string? prompt, string? windowsShell)
    {
        // A blank or whitespace-only prompt needs no delivery, so nothing is resolved or written.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return new LaunchPrompt(command, null, null, "none");
        }

        // Set once the prompt files are written, so a throw after that point releases them.
        string? launchId = null;
        try
        {
            // The shell flavor comes from the Windows shell setting and decides both the extension
            // lookup below and which quoting the argument command uses.
            ShellFlavor shell = _shellFlavor(windowsShell!);

            string? extension = null;
            if (shell is ShellFlavor.PowerShell or ShellFlavor.PowerShellPosix)
            {
                string? first = FirstToken(command);
                if (first is not null)
                {
                    // The key joins terminal path and first token with a NUL, which cannot occur
                    // in either part, so "a"+"bc" and "ab"+"c" never share an entry, and a change
                    // of terminal gets a fresh resolution. The static lambda takes its delegate
                    // through state, so no closure is allocated per lookup.
                    extension = _extensionByLookup.GetOrAdd(
                        (_terminalPath?.Invoke() ?? string.Empty) + '\0' + first,
                        static (_, state) => state.Self(state.First),
                        (Self: _commandExtension, First: first));
                }
            }

            PromptArgumentPlan plan = HarnessPromptArgument.Plan(command, prompt, shell, extension);
            switch (plan.Delivery)
            {
                case PromptDelivery.None:
                    return new LaunchPrompt(command, null, null, "none");

                case PromptDelivery.Typed:
                    return Typed(command, prompt, plan.Reason, plan.SubmitTypedPrompt);
            }

            // Every typed fallback below submits unless the prompt is a `!` shell-command line.
            bool submit = SubmittableWhenTyped(prompt);

            // A wrapper that cannot be trusted to pass the prompt through diverts it to a typed send before any
            // file is written.
            string? wrapperReason = WrapperReason(shell, command);
            if (wrapperReason is not null)
            {
                return Typed(command, prompt, wrapperReason, submit);
            }

            // A null result means nothing was written, so there is no launch id to release on this
            // path.
            LaunchPromptFiles? files =
                _store.TryWrite(plan.Files);
            if (files is null)
            {
                // The prompt files could not be written; the typed default still delivers the prompt.
                return Typed(command, prompt, "write-failed", submit);
            }

            // From here on the files exist, so the catch block must be able to release them by
            // this id.
            launchId = files.LaunchId;
            string? argumentCommand = HarnessPromptArgument.ComposeArgumentCommand(
                command, plan.Kind, shell, files.PathsByVariant);
            if (argumentCommand is null)
            {
                // The files' path cannot be carried safely in the command line; release them and fall back.
                Release(files.LaunchId);
                return Typed(command, prompt, "unsafe-path", submit);
            }

            return new LaunchPrompt(command, prompt, files.LaunchId, "argument")
            {
                ArgumentCommand = argumentCommand,
            };
        }
        catch (Exception ex)
        {
            // Attach always ships something: a thrown scan, resolution, or write degrades to the typed default
            // rather than failing the launch it only enriches.
            _logger.LogDebug("Launch prompt placement failed ({Error}); the prompt stays typed", ex.GetType().Name);

            // Files written before the throw are released.
            Release(launchId);
            // The prompt may be in an unknown state after a throw, so the typed line is sent
            // without its Return.
            return Typed(command, prompt, "error", submit: false);
        }
    }

    /// <summary>
    /// Releases a launch's prompt files by the launch id it was given. Failures are only logged.
    /// </summary>
    public void Release(string? launchId)
    {
        if (launchId is null)
        {
            return;
        }

        try
        {
            if (!_store.TryRelease(launchId))
            {
                // The run's prompt files leak until a later write sweeps them; the debug line records why.
                _logger.LogDebug("Launch prompt {LaunchId} not released; a later write sweeps it", launchId);
            }
        }
        catch (Exception ex)
        {
            // Cleanup is best-effort: the files leak until a later write's sweep.
            _logger.LogDebug("Launch prompt {LaunchId} release failed ({Error})", launchId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// The typed fallback reason when the command's first token is not known to be a plain executable: "wrapper"
    /// when it is known not to be one, "wrapper-unknown" when that cannot be told. Null when no check is wired, the
    /// shell is not one that is checked, or the token is a plain executable.
    /// </summary>
    private string? WrapperReason(ShellFlavor shell, string command)
    {
        // Only Cmd and Bash flavors are checked; PowerShell flavors resolve the token's extension
        // instead.
        if (_isPlainExecutable is null || shell is not (ShellFlavor.Cmd or ShellFlavor.Bash or ShellFlavor.BashPosix))
        {
            return null;
        }

        string? first = FirstToken(command);
        bool? plain = first is null ? null : _isPlainExecutable(first);
        // A missing first token counts as unknown rather than plain, so only a positive check lets
        // the argument path proceed.
        return plain is null ? "wrapper-unknown" : plain.Value ? null : "wrapper";
    }

    private static LaunchPrompt Typed(string command, string prompt, string? reason, bool submit) =>
        new(command, prompt, null, $"typed({reason})")
        {
            SubmitTypedPrompt = submit,
        };

    /// <summary>
    /// True when a prompt line typed at a terminal can ride its Return — everything but the `!` shell-command lane.
    /// </summary>
    private static bool SubmittableWhenTyped(string prompt) =>
        !HarnessPromptArgument.NormalizePrompt(prompt).StartsWith('!');

    private static string? FirstToken(string? command)
    {
        string? trimmed = command?.TrimStart();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Only space and tab end the token, so a quoted first token containing a space is cut at
        // that space.
        int separator = trimmed.IndexOfAny([' ', '\t']);
        return separator < 0 ? trimmed : trimmed[..separator];
    }
}

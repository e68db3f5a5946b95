using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Zensavex.Git;

/// <summary>
/// The process layer every engine call goes through: it starts the <c>git</c> program with an
/// argument list (never a shell string), feeds its standard input, drains both output streams at
/// once and gives back the exit code with what git printed.
/// </summary>
public partial class CliGitEngine
{
    /// <summary>The program run for every call; found on PATH.</summary>
    internal const string GitExecutable = "git";

    /// <summary>How long an ordinary lookup may run before it is stopped.</summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Network and whole-tree operations: fetch, push, pull, clone, worktree add, LFS.</summary>
    internal static readonly TimeSpan LongOpTimeout = TimeSpan.FromMinutes(10);

    /// <summary>A commit may run hooks and signing, which can take a while.</summary>
    internal static readonly TimeSpan CommitTimeout = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan IsolatedPushTimeout = TimeSpan.FromMinutes(10);

    internal static readonly TimeSpan CheckoutStateTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Set to 1, git never fetches a missing object from a promisor remote on demand.</summary>
    internal const string NoLazyFetchVariable = "GIT_NO_LAZY_FETCH";

    /// <summary>
    /// Answered by <see cref="GitFailureClassifier"/> as GitNotFound and Timeout; written into the
    /// stderr of a run that git never answered.
    /// </summary>
    private const string GitNotFoundMessage = "git not found on PATH";
    private const string TimedOutMessage = "git was cancelled or timed out";

    /// <summary>One cached answer to <c>git lfs version</c>; null until git gave one.</summary>
    private bool? _lfsAvailable;

    /// <summary>
    /// Runs git with the arguments as a list, in <paramref name="workingDirectory"/>, and decodes
    /// both streams as UTF-8.
    /// </summary>
    internal async Task<ProcessOutput> RunGitWithArgsListAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        var (exitCode, stdout, stderr) = await RunGitCoreAsync(
            workingDirectory, args, null, timeout, null, cancellationToken).ConfigureAwait(false);
        return new ProcessOutput(exitCode, Encoding.UTF8.GetString(stdout), stderr);
    }

    /// <summary>Like <see cref="RunGitWithArgsListAsync"/>, with <paramref name="stdin"/> written to git's standard input.</summary>
    internal async Task<ProcessOutput> RunGitWithStdinAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        string stdin,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        var (exitCode, stdout, stderr) = await RunGitCoreAsync(
            workingDirectory, args, Encoding.UTF8.GetBytes(stdin ?? string.Empty), timeout, null, cancellationToken)
            .ConfigureAwait(false);
        return new ProcessOutput(exitCode, Encoding.UTF8.GetString(stdout), stderr);
    }

    /// <summary>
    /// Runs git and keeps its standard output as raw bytes, for -z listings and blobs.
    /// <paramref name="configure"/> may add or change variables of git's environment.
    /// </summary>
    internal Task<(int ExitCode, byte[] StdOut, string StdErr)> RunGitBinaryAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        string? stdin = null,
        TimeSpan? timeout = null,
        Action<IDictionary<string, string>>? configure = null,
        CancellationToken cancellationToken = default)
        => RunGitCoreAsync(
            workingDirectory,
            args,
            stdin is null ? null : Encoding.UTF8.GetBytes(stdin),
            timeout,
            configure,
            cancellationToken);

    private static async Task<(int ExitCode, byte[] StdOut, string StdErr)> RunGitCoreAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        byte[]? stdin,
        TimeSpan? timeout,
        Action<IDictionary<string, string>>? configure,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(workingDirectory))
        {
            // Told apart from a missing git: the folder to run in is not there.
            return (-1, [], $"fatal: cannot change to '{workingDirectory}': No such file or directory");
        }
        var startInfo = new ProcessStartInfo(GitExecutable)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // A location variable inherited from whoever started Zensavex would point every run at
        // one checkout, so they are all removed; git's messages are pinned to one language so
        // the classifiers can read them, and git never waits on a terminal prompt.
        GitChildEnvironment.RemoveFrom(startInfo.Environment, OperatingSystem.IsWindows());
        startInfo.Environment["LC_ALL"] = "C";
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (configure is not null)
        {
            var extra = new Dictionary<string, string>(StringComparer.Ordinal);
            configure(extra);
            foreach (var (key, value) in extra)
            {
                startInfo.Environment[key] = value;
            }
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            if (!process.Start())
            {
                return (-1, [], GitNotFoundMessage);
            }
        }
        catch (Win32Exception)
        {
            // Raised when the program cannot be found or started at all.
            return (-1, [], GitNotFoundMessage);
        }

        using var timeoutSource = new CancellationTokenSource(timeout ?? DefaultTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        using var kill = linked.Token.Register(() =>
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // Already gone.
            }
        });

        // Both streams are drained at the same time, so a full stderr pipe never blocks git while
        // stdout is read, or the reverse.
        var stdoutBuffer = new MemoryStream();
        var copyOut = process.StandardOutput.BaseStream.CopyToAsync(stdoutBuffer, CancellationToken.None);
        var readErr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            if (stdin is not null && stdin.Length > 0)
            {
                await process.StandardInput.BaseStream.WriteAsync(stdin, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
            // git closed its input early (it exited or needed no more); its exit code tells the rest.
        }
        finally
        {
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
        }

        await Task.WhenAll(copyOut, readErr).ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        if (timeoutSource.IsCancellationRequested)
        {
            return (-1, stdoutBuffer.ToArray(), TimedOutMessage + ": " + readErr.Result);
        }

        return (process.ExitCode, stdoutBuffer.ToArray(), readErr.Result);
    }
}

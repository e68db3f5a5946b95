/*
 * Runs a program such as git as a child process through posix_spawnp in a new process group, with
 * its working directory set from an open directory descriptor and its stdin, stdout and stderr
 * connected to pipes. The child's environment is the current one without LC_ALL and without the
 * variables GitChildEnvironment.IsLocationVariable rejects, with LC_ALL=C added. RunAsync writes
 * the optional input, reads both output pipes at the same time, then checks every 10 ms until the
 * child has exited. The cancellation callback and the wait loop share pid and the running flag
 * under one lock, so the process group is killed only while the child has not yet been reaped. The
 * result is the exit code (or -1 if a signal ended the child), the raw stdout bytes and the
 * redacted stderr text.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

internal static class ConflictGitProcess
{
    [DllImport("libc", SetLastError = true)]
    private static extern int pipe([Out] int[] descriptors);

    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int command, int value);

    /// <summary>
    /// On Apple arm64, variadic arguments are passed on the stack, so the six padding arguments
    /// fill the remaining argument registers and value lands where fcntl reads its third argument.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "fcntl")]
    private static extern int fcntl_macosArm64(int fd, int command, nint p2, nint p3, nint p4, nint p5, nint p6, nint p7, int value);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_init(nint actions);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_destroy(nint actions);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_addfchdir_np(nint actions, int descriptor);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_adddup2(nint actions, int source, int destination);

    [DllImport("libc")]
    private static extern int posix_spawnattr_init(nint attributes);

    [DllImport("libc")]
    private static extern int posix_spawnattr_destroy(nint attributes);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setflags(nint attributes, short flags);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setpgroup(nint attributes, int group);

    /// <summary>
    /// posix_spawnp returns an error number instead of setting errno, so SetLastError is not used
    /// and Check reads the return value.
    /// </summary>
    [DllImport("libc")]
    private static extern int posix_spawnp(out int pid, string path, nint actions, nint attributes, nint arguments, nint environment);

    [DllImport("libc", SetLastError = true)]
    private static extern int waitpid(int pid, out int status, int options);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public static async Task<(int ExitCode, byte[] Output, string Diagnostics)> RunAsync(
        int rootDescriptor,
        string executable,
        IEnumerable<string> arguments,
        byte[]? input,
        CancellationToken cancellationToken)
    {
        // The lock stops kill from running after waitpid has reaped the child, when the pid could
        // already belong to an unrelated process.
        object gate = new();
        var running = false;
        var pid = 0;
        cancellationToken.ThrowIfCancellationRequested();

        using var stdin = new Pipe();
        using var stdout = new Pipe();
        using var stderr = new Pipe();
        // The argv array has the executable as argv[0], followed by the arguments and a closing
        // null pointer.
        using var executableName = new NativeStrings([executable, .. arguments]);
        using var environment = new NativeStrings(ChildEnvironment(Environment.GetEnvironmentVariables()));

        var actions = Marshal.AllocHGlobal(1024);
        var attributes = Marshal.AllocHGlobal(1024);
        var actionsAllocated = false;
        var attributesAllocated = false;
        try
        {
            // Each Allocated flag is set only after its init call succeeds, so the finally block
            // destroys only objects that were initialized.
            Check(posix_spawn_file_actions_init(actions));
            actionsAllocated = true;
            Check(posix_spawnattr_init(attributes));
            attributesAllocated = true;

            const short posixSpawnSetProcessGroup = 0x0002;
            Check(posix_spawnattr_setflags(attributes, posixSpawnSetProcessGroup));
            // Group 0 together with the process-group flag makes the child lead a new group whose
            // id is its pid, so kill(-pid) also reaches any processes it starts.
            Check(posix_spawnattr_setpgroup(attributes, 0));
            Check(posix_spawn_file_actions_addfchdir_np(actions, rootDescriptor));
            // dup2 gives descriptors 0–2 without close-on-exec, while the original pipe
            // descriptors keep close-on-exec and are closed in the child at exec.
            Check(posix_spawn_file_actions_adddup2(actions, stdin.ReadDescriptor, 0));
            Check(posix_spawn_file_actions_adddup2(actions, stdout.WriteDescriptor, 1));
            Check(posix_spawn_file_actions_adddup2(actions, stderr.WriteDescriptor, 2));
            cancellationToken.ThrowIfCancellationRequested();
            Check(posix_spawnp(out pid, executable, actions, attributes, executableName.Pointer, environment.Pointer));
        }
        finally
        {
            if (actionsAllocated)
            {
                posix_spawn_file_actions_destroy(actions);
            }

            if (attributesAllocated)
            {
                posix_spawnattr_destroy(attributes);
            }

            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(attributes);
        }

        // The parent closes the child's ends of the pipes, otherwise the stdout and stderr reads
        // would never reach end-of-file.
        stdin.Read.Dispose();
        stdout.Write.Dispose();
        stderr.Write.Dispose();

        using var output = new FileStream(stdout.Read, FileAccess.Read);
        using var diagnostics = new FileStream(stderr.Read, FileAccess.Read);
        using var writer = new FileStream(stdin.Write, FileAccess.Write);
        using var captured = new MemoryStream();
        using var capturedDiagnostics = new MemoryStream();
        // Both copies start before stdin is written, so a child that fills a full output pipe
        // cannot deadlock against a blocked write.
        var copyOutput = output.CopyToAsync(captured);
        var copyDiagnostics = diagnostics.CopyToAsync(capturedDiagnostics);

        running = true;
        // If the token is already cancelled, Register runs the callback at once, and running is
        // already true so the group is killed.
        using var cancellation = cancellationToken.Register(() =>
        {
            lock (gate)
            {
                if (running)
                {
                    kill(-pid, 9);
                }
            }
        });

        // A write failure, for example a child that exits without reading all its input, is kept
        // until the child is reaped and the cancellation check has run.
        Exception? inputFailure = null;
        try
        {
            if (input is not null)
            {
                await writer.WriteAsync(input);
            }
        }
        catch (IOException exception)
        {
            inputFailure = exception;
        }
        finally
        {
            // Closing the writer sends end-of-file to the child's stdin even when there is no
            // input.
            writer.Dispose();
        }

        await Task.WhenAll(copyOutput, copyDiagnostics);

        var status = await WaitAsync(pid);
        cancellationToken.ThrowIfCancellationRequested();
        if (inputFailure is not null)
        {
            throw inputFailure;
        }

        // Status 0x0100 gives exit code 1. Status 9, a child killed by signal 9, has nonzero low
        // bits and gives -1.
        return ((status & 0x7f) == 0 ? (status >> 8) & 0xff : -1,
            captured.ToArray(),
            GitUrlSecurity.RedactText(System.Text.Encoding.UTF8.GetString(capturedDiagnostics.ToArray())));

        // Option 1 (WNOHANG) makes waitpid return 0 while the child still runs. Error 4 (EINTR) is
        // retried. The delay ignores the token because the child must be reaped even after it is
        // killed.
        async Task<int> WaitAsync(int processId)
        {
            while (true)
            {
                lock (gate)
                {
                    var waited = waitpid(processId, out var status, 1);
                    if (waited == processId)
                    {
                        running = false;
                        return status;
                    }

                    if (waited < 0 && Marshal.GetLastPInvokeError() != 4)
                    {
                        // running is cleared before throwing, so a later cancellation does not
                        // signal a pid that is no longer tracked.
                        running = false;
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), "Cannot wait for the conflict Git process.");
                    }
                }

                await Task.Delay(10, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Owns both ends of a new pipe as SafeFileHandles and marks them close-on-exec. If marking
    /// fails, both ends are closed before the exception is rethrown.
    /// </summary>
    private sealed class Pipe : IDisposable
    {
        public Pipe()
        {
            var raw = new int[2];
            if (pipe(raw) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            Read = new Microsoft.Win32.SafeHandles.SafeFileHandle(raw[0], ownsHandle: true);
            Write = new Microsoft.Win32.SafeHandles.SafeFileHandle(raw[1], ownsHandle: true);

            try
            {
                SetCloseOnExec(ReadDescriptor);
                SetCloseOnExec(WriteDescriptor);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public Microsoft.Win32.SafeHandles.SafeFileHandle Read { get; }

        public Microsoft.Win32.SafeHandles.SafeFileHandle Write { get; }

        public int ReadDescriptor => Read.DangerousGetHandle().ToInt32();

        public int WriteDescriptor => Write.DangerousGetHandle().ToInt32();

        public void Dispose()
        {
            Read.Dispose();
            Write.Dispose();
        }

        private static void SetCloseOnExec(int fd)
        {
            // These are F_SETFD and FD_CLOEXEC.
            const int fSetFd = 2;
            const int fdCloseOnExec = 1;
            const int fSetFdMacArm64 = 2;
            var result = OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? fcntl_macosArm64(fd, fSetFdMacArm64, 0, 0, 0, 0, 0, 0, fdCloseOnExec)
                : fcntl(fd, fSetFd, fdCloseOnExec);
            if (result != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }
    }

    /// <summary>
    /// Holds a null-terminated array of UTF-8 C strings in the argv and envp layout. Pointer stays
    /// valid until Dispose frees each string and then the array.
    /// </summary>
    private sealed class NativeStrings : IDisposable
    {
        private readonly nint[] _strings;

        public NativeStrings(IEnumerable<string> strings)
        {
            _strings = strings.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
            Pointer = Marshal.AllocHGlobal((_strings.Length + 1) * nint.Size);
            Marshal.Copy(_strings, 0, Pointer, _strings.Length);
            Marshal.WriteIntPtr(Pointer, _strings.Length * nint.Size, nint.Zero);
        }

        public nint Pointer { get; }

        public void Dispose()
        {
            foreach (var value in _strings)
            {
                Marshal.FreeCoTaskMem(value);
            }

            Marshal.FreeHGlobal(Pointer);
        }
    }

    /// <summary>
    /// Drops any inherited LC_ALL and every rejected location variable, formats the rest as
    /// KEY=VALUE, and appends LC_ALL=C so git output is not localized.
    /// </summary>
    internal static IEnumerable<string> ChildEnvironment(IDictionary inherited) => inherited.Cast<DictionaryEntry>()
        .Where(entry => !string.Equals((string)entry.Key, "LC_ALL", StringComparison.Ordinal) &&
            !GitChildEnvironment.IsLocationVariable((string)entry.Key, false))
        .Select(entry => $"{entry.Key}={entry.Value}")
        .Append("LC_ALL=C");

    /// <summary>
    /// Wraps a nonzero posix_spawn error number in a Win32Exception, which becomes the inner
    /// exception of the thrown InvalidOperationException.
    /// </summary>
    private static void Check(int error)
    {
        if (error != 0)
        {
            throw new InvalidOperationException(
                "Cannot start Git in the pinned repository directory.",
                new Win32Exception(error));
        }
    }
}

using System.Diagnostics;
using System.Reflection;
using System.Text;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Domain;

namespace Zensavex.Tests.Cli;

/// <summary>What one run of the command-line program gave back.</summary>
internal sealed record CliResult(int ExitCode, string Out, string Error);

/// <summary>
/// A home of its own for the <c>zensavex</c> program the App bundles (run as a shell runs it): its data
/// root under <c>XDG_CONFIG_HOME</c> and its pipe under <c>TMPDIR</c>, so a test GUI can serve that pipe
/// and no run meets the machine's own Zensavex.
/// </summary>
internal sealed class CliSandbox : IDisposable
{
    public CliSandbox()
    {
        Root = Path.Combine(Path.GetTempPath(), "zx-cli-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(ConfigHome);
        Directory.CreateDirectory(TempDir);
    }

    public string Root { get; }

    public string Home => Path.Combine(Root, "home");

    public string ConfigHome => Path.Combine(Home, ".config");

    public string TempDir => Path.Combine(Root, "t");

    /// <summary>The data root the program uses here (PlatformPaths on Linux: the XDG config folder).</summary>
    public string DataRoot => Path.Combine(ConfigHome, PlatformPaths.AppDirectoryName);

    public string DatabasePath => Path.Combine(DataRoot, "state.db");

    /// <summary>The socket the program's pipe client connects to under this sandbox's TMPDIR.</summary>
    public string PipePath => Path.Combine(TempDir, "CoreFxPipe_" + IpcEndpoint.ResolvePipeName());

    /// <summary>The program beside the GUI's build output, where CliInstaller.BundledCliPath finds it.</summary>
    public static string BundledCli { get; } = typeof(CliSandbox).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "BundledCli").Value!;

    public Task<CliResult> RunAsync(params string[] args) => RunInAsync(Root, null, null, args);

    public async Task<CliResult> RunInAsync(
        string workingDirectory, string? stdin, IReadOnlyDictionary<string, string>? environment, params string[] args)
    {
        var start = new ProcessStartInfo(BundledCli)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["HOME"] = Home;
        start.Environment["XDG_CONFIG_HOME"] = ConfigHome;
        start.Environment["TMPDIR"] = TempDir;
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("ZENSAVEX_", StringComparison.Ordinal) || k.StartsWith("CLAUDE_", StringComparison.Ordinal)).ToList())
        {
            start.Environment.Remove(name);
        }
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin is not null)
        {
            await process.StandardInput.WriteAsync(stdin);
        }
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return new CliResult(process.ExitCode, await output, await error);
    }

    /// <summary>A git repository with one commit on main, under this sandbox.</summary>
    public string MakeRepository(string name = "shop")
    {
        var path = Path.Combine(Root, "code", name);
        Directory.CreateDirectory(path);
        Git(path, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(path, "README.md"), "# " + name + "\n");
        Git(path, "add", "README.md");
        Git(path, "-c", "user.name=Test", "-c", "user.email=test@localhost", "commit", "-q", "-m", "First commit");
        return path;
    }

    public static string Git(string directory, params string[] args)
    {
        var start = new ProcessStartInfo("git")
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"git {string.Join(' ', args)}: {error}");
        }
        return output;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

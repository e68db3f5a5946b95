using System.Diagnostics;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services;

/// <summary>
/// Runs an agent CLI's <c>--version</c> and reads the dotted number it answers with. A CLI that
/// cannot start, runs past its time or answers with no number gives no version rather than an error.
/// </summary>
public sealed class AgentCliVersionProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public Task<CliVersion?> GetAsync(string cliPath, CancellationToken cancellationToken = default)
        => GetAsync(cliPath, null, cancellationToken);

    public async Task<CliVersion?> GetAsync(string cliPath, string? workingDirectory, CancellationToken cancellationToken = default)
        => await RunAsync(cliPath, ["--version"], workingDirectory, Timeout, cancellationToken).ConfigureAwait(false) is { } output
            ? CliVersion.TryParse(output)
            : null;

    /// <summary>
    /// Runs a CLI with the augmented PATH and gives what it printed when it exits with 0; a CLI that cannot start,
    /// fails or runs past <paramref name="timeout"/> gives null.
    /// </summary>
    internal static async Task<string?> RunAsync(string cliPath, IEnumerable<string> arguments, string? workingDirectory,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(cliPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = string.IsNullOrEmpty(workingDirectory) || !Directory.Exists(workingDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : workingDirectory,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        start.Environment["PATH"] = CliInstaller.BuildAugmentedPath();

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
        process.StandardInput.Close();
        var stdOut = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        return process.ExitCode == 0 ? await stdOut.ConfigureAwait(false) : null;
    }
}

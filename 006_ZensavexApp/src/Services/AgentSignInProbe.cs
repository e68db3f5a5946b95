using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services;

/// <summary>
/// Reads whether an installed agent CLI is signed in, from the agent's own records and without
/// touching its secrets: Claude Code's global configuration names the signed-in account
/// (<c>oauthAccount</c>) or the environment carries an API key; Codex answers
/// <c>codex login status</c> with exit code 0 when signed in. Kinds it cannot read are Unknown.
/// </summary>
public sealed class AgentSignInProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The kinds this probe can read.</summary>
    public static bool Supports(string kind) => kind is "claude" or "codex";

    /// <summary>Whether this probe reads <paramref name="kind"/>.</summary>
    public bool Reads(string kind) => Supports(kind);

    public async Task<AgentSignInStatus> CheckAsync(AgentCheckResult check, IServiceScopeFactory scopes, CancellationToken cancellationToken = default)
    {
        try
        {
            return check.Kind switch
            {
                "claude" => await ClaudeAsync(cancellationToken).ConfigureAwait(false),
                "codex" => await CodexAsync(cancellationToken).ConfigureAwait(false),
                _ => AgentSignInStatus.Unknown,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return AgentSignInStatus.Unknown;
        }
    }

    private static async Task<AgentSignInStatus> ClaudeAsync(CancellationToken cancellationToken)
    {
        var config = ClaudePaths.GlobalConfigFileFor(string.Empty);
        if (File.Exists(config))
        {
            await using var stream = new FileStream(config, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("oauthAccount", out var account)
                && account.ValueKind == JsonValueKind.Object)
            {
                return new AgentSignInStatus(AgentSignInState.SignedIn, "Claude account");
            }
        }
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY")))
            return new AgentSignInStatus(AgentSignInState.SignedIn, "API key");
        return new AgentSignInStatus(AgentSignInState.SignedOut);
    }

    private static async Task<AgentSignInStatus> CodexAsync(CancellationToken cancellationToken)
    {
        if (AgentCliLocator.Locate("codex") is not { } codex) return AgentSignInStatus.Unknown;
        var start = new ProcessStartInfo(codex)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        start.ArgumentList.Add("login");
        start.ArgumentList.Add("status");
        start.Environment["PATH"] = CliInstaller.BuildAugmentedPath();
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return AgentSignInStatus.Unknown;
        }
        process.StandardInput.Close();
        _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(Timeout);
        try
        {
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            cancellationToken.ThrowIfCancellationRequested();
            return AgentSignInStatus.Unknown;
        }
        return new AgentSignInStatus(process.ExitCode == 0 ? AgentSignInState.SignedIn : AgentSignInState.SignedOut);
    }
}

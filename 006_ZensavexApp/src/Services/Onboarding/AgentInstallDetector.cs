namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// An agent's CLI check, together with the status target decided for it.
/// </summary>
internal sealed record AgentStatusDetection(
    AgentCheckResult Check,
    StatusTargetDecision Decision);

/// <summary>
/// The machine an agent's CLI state is read from: its home directory, its
/// environment variables and whether it runs Windows.
/// </summary>
internal sealed record AgentStatusEnvironment(
    string? HomeDirectory,
    Func<string, string?> ProcessEnvironment,
    bool IsWindows)
{
    /// <summary>The running machine.</summary>
    public static AgentStatusEnvironment Current { get; } = new(
        HomeDirectory: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ProcessEnvironment: Environment.GetEnvironmentVariable,
        IsWindows: OperatingSystem.IsWindows());
}

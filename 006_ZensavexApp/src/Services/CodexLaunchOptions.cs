/*
 * Immutable records holding per-tool launch settings as strings, each defaulting to empty, and
 * compared by value.
 */
namespace Zensavex.App.Services;

public sealed record CodexLaunchOptions(
    string Model = "",
    string Effort = "",
    string Sandbox = "",
    string Approval = "",
    string Mode = "")
{
    /// <summary>
    /// Shared instance whose fields are all empty.
    /// </summary>
    public static CodexLaunchOptions None { get; } = new();
}

public sealed record OpenCodeLaunchOptions(
    string Model = "",
    string Agent = "")
{
    public static OpenCodeLaunchOptions None { get; } = new();
}

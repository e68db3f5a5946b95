/*
 * Flattened, immutable launch settings that combine general fields with Codex and OpenCode fields,
 * usually built through From. String properties that are never set stay null, so None has null
 * strings and a false Ultracode flag, unlike the empty-string None of the per-tool records.
 */
namespace Zensavex.App.Services;

public sealed record HarnessLaunchOptions
{
    public string Model { get; init; }
    public string Effort { get; init; }

    public bool Ultracode { get; init; }

    public string PermissionMode { get; init; }

    public string UltracodeSettingsPath { get; init; }

    public string CodexModel { get; init; }
    public string CodexEffort { get; init; }
    public string CodexSandbox { get; init; }
    public string CodexApproval { get; init; }

    public string OpenCodeModel { get; init; }
    public string OpenCodeAgent { get; init; }

    public static HarnessLaunchOptions None { get; } = new();

    /// <summary>
    /// Copies each argument into the matching property; a null codex or openCode leaves that tool's
    /// properties null, so From(..., null, null) sets CodexModel and OpenCodeAgent to null.
    /// </summary>
    public static HarnessLaunchOptions From(
        string model,
        string effort,
        bool ultracode,
        string permissionMode,
        string ultracodeSettingsPath,
        CodexLaunchOptions? codex,
        OpenCodeLaunchOptions? openCode)
        => new()
        {
            Model = model,
            Effort = effort,
            Ultracode = ultracode,
            PermissionMode = permissionMode,
            UltracodeSettingsPath = ultracodeSettingsPath,
            CodexModel = codex?.Model,
            CodexEffort = codex?.Effort,
            CodexSandbox = codex?.Sandbox,
            CodexApproval = codex?.Approval,
            OpenCodeModel = openCode?.Model,
            OpenCodeAgent = openCode?.Agent,
        };
}

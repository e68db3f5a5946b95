namespace Zensavex.App.Services;

/// <summary>
/// Optional per-launch tuning passed by the deck's <c>new-session</c> flow when
/// opening a harness tab. Empty strings / <c>null</c> mean "use the harness's default"
/// (the CLI's own configured model + effort).
/// </summary>
public sealed record HarnessLaunchOptions
{
    /// <summary>Model name (e.g. <c>"opus"</c>, <c>"sonnet"</c>, <c>"haiku"</c>) or empty / null for the CLI's configured default.</summary>
    public string Model { get; init; }

    /// <summary>Reasoning effort level (<c>low</c> / <c>medium</c> / <c>high</c> / <c>xhigh</c> / <c>max</c>) or empty / null for the CLI's default.</summary>
    public string Effort { get; init; }

    /// <summary>Whether Claude should start with Ultracode active.</summary>
    public bool Ultracode { get; init; }

    /// <summary>Claude Code <c>--permission-mode</c> value, or empty for the CLI's default.</summary>
    public string PermissionMode { get; init; }

    /// <summary>Temporary settings file containing <c>ultracodeMode: true</c>, or empty.</summary>
    public string UltracodeSettingsPath { get; init; }

    /// <summary>Codex <c>--model</c>, or empty for the Codex CLI's configured default.</summary>
    public string CodexModel { get; init; }

    /// <summary>Codex <c>-c model_reasoning_effort="…"</c>, or empty.</summary>
    public string CodexEffort { get; init; }

    /// <summary>Codex <c>-s read-only|workspace-write|danger-full-access</c>, or empty.</summary>
    public string CodexSandbox { get; init; }

    /// <summary>Codex <c>-a on-request|never|…</c>, or empty.</summary>
    public string CodexApproval { get; init; }

    /// <summary>OpenCode <c>--model</c> (e.g. <c>opencode/minimax-m2.5-free</c>), or empty.</summary>
    public string OpenCodeModel { get; init; }

    /// <summary>OpenCode <c>--agent</c> (e.g. <c>build</c> / <c>plan</c>), or empty.</summary>
    public string OpenCodeAgent { get; init; }

    /// <summary>Antigravity <c>--model</c> (carried on the harness-mode deck picker), or empty.</summary>
    public string AntigravityModel { get; init; }

    /// <summary>Antigravity <c>--effort</c> (carried on the harness-mode deck picker), or empty.</summary>
    public string AntigravityEffort { get; init; }

    /// <summary>Antigravity <c>--approval</c> mode (carried on the harness-mode deck picker), or empty.</summary>
    public string AntigravityMode { get; init; }

    /// <summary>
    /// All fields are null and Ultracode is false, unlike the per-harness None records, whose
    /// strings are empty. Both mean "defer to the CLI", so checks on these values must accept
    /// either.
    /// </summary>
    public static HarnessLaunchOptions None { get; } = new();

    /// <summary>
    /// Copies each field straight through with no trimming or validation, so an empty string stays
    /// empty and null stays null; consumers must treat both as "use the default". A null codex,
    /// openCode or antigravity leaves all of that harness's fields null. CodexLaunchOptions.Mode
    /// has no counterpart here and is dropped.
    /// </summary>
    public static HarnessLaunchOptions From(
        string model,
        string effort,
        bool ultracode,
        string permissionMode,
        string ultracodeSettingsPath,
        CodexLaunchOptions codex,
        OpenCodeLaunchOptions openCode,
        AntigravityLaunchOptions antigravity = null)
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
            AntigravityModel = antigravity?.Model,
            AntigravityEffort = antigravity?.Effort,
            AntigravityMode = antigravity?.Mode,
        };
}

/// <summary>
/// Per-launch Codex tuning for a Codex harness. Empty / <c>null</c>
/// values defer to Codex's own configured defaults.
///
/// Codex mode dimension for the deck's <c>new-session</c> flow: <c>chat</c> (plain Codex)
/// or <c>launchpad</c> (Codex with the Zensavex MCP server registered).
/// </summary>
/// <param name="Model">Codex <c>--model</c>; empty for the CLI's configured default.</param>
/// <param name="Effort">Codex <c>-c model_reasoning_effort="…"</c>; empty for the CLI's default.</param>
/// <param name="Sandbox">Codex <c>-s read-only|workspace-write|danger-full-access</c>; empty for the CLI's default.</param>
/// <param name="Approval">Codex <c>-a on-request|never|…</c>; empty for the CLI's default.</param>
/// <param name="Mode">Deck Codex mode: <c>chat</c> or <c>launchpad</c>.</param>
public sealed record CodexLaunchOptions(string Model = "", string Effort = "", string Sandbox = "", string Approval = "", string Mode = "")
{
    /// <summary>
    /// Every field is the empty string. It is the same shape as a default-constructed value, so
    /// equality against None treats any all-empty instance as "no Codex tuning".
    /// </summary>
    public static CodexLaunchOptions None { get; } = new();
}

/// <summary>
/// Per-launch OpenCode tuning. Empty model lets OpenCode use its
/// configured/auto default.
/// </summary>
/// <param name="Model">OpenCode <c>--model</c> (e.g. <c>opencode/minimax-m2.5-free</c>); empty for the CLI's default.</param>
/// <param name="Agent">Agent name (e.g. <c>build</c> / <c>plan</c>).</param>
public sealed record OpenCodeLaunchOptions(string Model = "", string Agent = "")
{
    /// <summary>
    /// Both Model and Agent are empty. Passing this to HarnessLaunchOptions.From yields empty
    /// OpenCode fields rather than null ones.
    /// </summary>
    public static OpenCodeLaunchOptions None { get; } = new();
}

/// <summary>
/// Per-launch Antigravity tuning carried from the harness-mode deck picker.
/// Empty / <c>null</c> values defer to Antigravity's own configuration.
/// </summary>
public sealed record AntigravityLaunchOptions(string Model = "", string Effort = "", string Mode = "")
{
    /// <summary>
    /// Same shape as the default constructor. From also accepts null for this argument and then
    /// leaves every Antigravity field null instead of empty.
    /// </summary>
    public static AntigravityLaunchOptions None { get; } = new();
}

namespace Zensavex.Application.Services.Automation.Setup;

using System.Text.Json.Serialization;

/// <summary>
/// Names which agent CLI drives shortcut creation and which account it runs as.
/// </summary>
/// <param name="Engine">
/// Either <see cref="Claude"/> or <see cref="Codex"/>; trimmed and lower-cased.
/// </param>
/// <param name="Model">
/// Optional explicit model id. Blank values become <see langword="null"/>.
/// </param>
/// <param name="ClaudeProfileId">
/// The account the Claude CLI runs as. <see cref="Guid.Empty"/> is treated as
/// <see langword="null"/>.
/// </param>
public sealed record SetupAnalyzer(string Engine, string? Model = null, Guid? ClaudeProfileId = null)
{
    /// <summary>The Claude engine.</summary>
    public const string Claude = "claude";

    /// <summary>The Codex engine.</summary>
    public const string Codex = "codex";

    /// <summary>
    /// Positional parameters are shadowed by the explicit properties below, so these initialisers
    /// are what normalise constructor arguments; the init accessors repeat the same rules so that
    /// with-expressions normalise too. " Claude " becomes "claude".
    /// </summary>
    private readonly string engine = (Engine ?? throw new ArgumentNullException(nameof(Engine))).Trim().ToLowerInvariant();
    private readonly string? model = string.IsNullOrWhiteSpace(Model) ? null : Model.Trim();
    /// <summary>
    /// An empty Guid is folded to null so that callers need test only HasValue.
    /// </summary>
    private readonly Guid? claudeProfileId = ClaudeProfileId == Guid.Empty ? null : ClaudeProfileId;

    public string Engine
    {
        get => engine;
        // Must match the field initialiser, or a with-expression would bypass normalisation.
        init => engine = (value ?? throw new ArgumentNullException(nameof(Engine))).Trim().ToLowerInvariant();
    }

    public string? Model
    {
        get => model;
        init => model = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public Guid? ClaudeProfileId
    {
        get => claudeProfileId;
        init => claudeProfileId = value == Guid.Empty ? null : value;
    }

    /// <summary>True for the Claude engine.</summary>
    [JsonIgnore]
    public bool IsClaude => Engine == Claude;

    /// <summary>The agent runner this analyzer's engine is run by.</summary>
    [JsonIgnore]
    public AgentRunner Runner => HeadlessExecutableResolver.IsOpenCode(Model) ? AgentRunner.OpenCode
        : Engine switch { Claude => AgentRunner.ClaudeCode, Codex => AgentRunner.Codex, _ => AgentRunner.Other };
}

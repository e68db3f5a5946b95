namespace Zensavex.App.ViewModels;

/// <summary>
/// The new-session dialog's result: every launch choice the user made, carried
/// as one value to the opener.
/// </summary>
public sealed record CreateWorkspaceDialogResult
{
    /// <summary>
    /// These fields are the record's only instance state, so the synthesized Equals and GetHashCode
    /// compare all nineteen choices. Two results differ if any single axis differs, including the
    /// nested option objects, which compare by their own equality.
    /// </summary>
    private readonly string _harnessKind;
    private readonly string _customCommand;
    private readonly string _startupCommand;
    private readonly string _prompt;
    private readonly string _baseBranch;
    private readonly string _model;
    private readonly string _effort;
    private readonly string _permissionMode;
    private readonly Zensavex.Domain.ValueObjects.CloudSessionRef? _cloudSession;
    private readonly bool _runInCloud;
    private readonly System.Guid? _claudeProfileId;
    private readonly string? _claudeConfigDir;
    private readonly bool _baseBranchUpdated;
    private readonly Zensavex.App.Services.CodexLaunchOptions? _codexLaunch;
    private readonly Zensavex.App.Services.OpenCodeLaunchOptions? _openCodeLaunch;
    private readonly bool _ultracode;
    private readonly FolderSessionLaunchChoices? _folderSession;
    private readonly Zensavex.App.Services.AntigravityLaunchOptions? _antigravityLaunch;
    private readonly Zensavex.App.Services.ProjectChoice? _project;

    /// <summary>
    /// Builds a result. Every axis beyond the base branch is optional and
    /// defaults to empty, false or null.
    /// </summary>
    /// <param name="CloudSession">Picked cloud session, or null when none was picked.</param>
    /// <param name="RunInCloud">User toggled "Run in Cloud".</param>
    /// <param name="ClaudeProfileId">API-endpoint profile for this launch, or null when none applies.</param>
    /// <param name="ClaudeConfigDir">Already-prepared <c>CLAUDE_CONFIG_DIR</c> for this launch, or null when no account was chosen.</param>
    /// <param name="BaseBranchUpdated">True when the user refreshed the picked base branch before launching.</param>
    /// <param name="CodexLaunch">Codex's typed launch sub-options; null for every other harness.</param>
    /// <param name="OpenCodeLaunch">OpenCode's typed launch sub-options; null for every other harness.</param>
    /// <param name="Ultracode">Claude Code ultracode mode.</param>
    public CreateWorkspaceDialogResult(
        string HarnessKind,
        string CustomCommand,
        string StartupCommand,
        string Prompt,
        string BaseBranch,
        string Model = "",
        string Effort = "",
        string PermissionMode = "",
        Zensavex.Domain.ValueObjects.CloudSessionRef? CloudSession = null,
        bool RunInCloud = false,
        System.Guid? ClaudeProfileId = null,
        string? ClaudeConfigDir = null,
        bool BaseBranchUpdated = false,
        Zensavex.App.Services.CodexLaunchOptions? CodexLaunch = null,
        Zensavex.App.Services.OpenCodeLaunchOptions? OpenCodeLaunch = null,
        bool Ultracode = false,
        FolderSessionLaunchChoices? FolderSession = null,
        Zensavex.App.Services.AntigravityLaunchOptions? AntigravityLaunch = null,
        Zensavex.App.Services.ProjectChoice? Project = null)
    {
        // Values are stored exactly as given, with no checks. A null string passed where one is
        // not expected, or a choice that contradicts another, passes through unchanged, and
        // readers must cope with it.
        _harnessKind = HarnessKind;
        _customCommand = CustomCommand;
        _startupCommand = StartupCommand;
        _prompt = Prompt;
        _baseBranch = BaseBranch;
        _model = Model;
        _effort = Effort;
        _permissionMode = PermissionMode;
        _cloudSession = CloudSession;
        _runInCloud = RunInCloud;
        _claudeProfileId = ClaudeProfileId;
        _claudeConfigDir = ClaudeConfigDir;
        _baseBranchUpdated = BaseBranchUpdated;
        _codexLaunch = CodexLaunch;
        _openCodeLaunch = OpenCodeLaunch;
        _ultracode = Ultracode;
        _folderSession = FolderSession;
        _antigravityLaunch = AntigravityLaunch;
        _project = Project;
    }

    /// <summary>
    /// The init accessors let a `with` expression change one choice on a copy. The synthesized copy
    /// constructor copies every field first, then the named setters overwrite only the named ones.
    /// </summary>
    public string HarnessKind { get => _harnessKind; init => _harnessKind = value; }

    public string CustomCommand { get => _customCommand; init => _customCommand = value; }

    /// <summary>
    /// The launch's startup shell command — empty for a plain session.
    /// </summary>
    public string StartupCommand { get => _startupCommand; init => _startupCommand = value; }

    public string Prompt { get => _prompt; init => _prompt = value; }

    public string BaseBranch { get => _baseBranch; init => _baseBranch = value; }

    /// <summary>
    /// Selected model reference, or empty when no model was selected.
    /// </summary>
    public string Model { get => _model; init => _model = value; }

    /// <summary>
    /// Selected reasoning level, or empty when the user left the picker at its default.
    /// </summary>
    public string Effort { get => _effort; init => _effort = value; }

    /// <summary>
    /// Selected permission preset, or empty when the user left the picker at its default.
    /// </summary>
    public string PermissionMode { get => _permissionMode; init => _permissionMode = value; }

    public Zensavex.Domain.ValueObjects.CloudSessionRef? CloudSession { get => _cloudSession; init => _cloudSession = value; }

    /// <summary>
    /// Flag from the dialog's Run-in-Cloud toggle.
    /// </summary>
    public bool RunInCloud { get => _runInCloud; init => _runInCloud = value; }

    public System.Guid? ClaudeProfileId { get => _claudeProfileId; init => _claudeProfileId = value; }

    public string? ClaudeConfigDir { get => _claudeConfigDir; init => _claudeConfigDir = value; }

    /// <summary>
    /// The "base updated" signal: the user refreshed the picked base branch
    /// before launching.
    /// </summary>
    public bool BaseBranchUpdated { get => _baseBranchUpdated; init => _baseBranchUpdated = value; }

    /// <summary>
    /// Codex, OpenCode and Antigravity options are independent slots. Nothing here ties them to
    /// HarnessKind or stops more than one from being set, so the opener decides which slot it
    /// reads.
    /// </summary>
    public Zensavex.App.Services.CodexLaunchOptions? CodexLaunch { get => _codexLaunch; init => _codexLaunch = value; }

    public Zensavex.App.Services.OpenCodeLaunchOptions? OpenCodeLaunch { get => _openCodeLaunch; init => _openCodeLaunch = value; }

    public bool Ultracode { get => _ultracode; init => _ultracode = value; }

    /// <summary>
    /// A launcher folder-session selection, carried as one value. Null on every
    /// normal agent launch.
    /// </summary>
    public FolderSessionLaunchChoices? FolderSession { get => _folderSession; init => _folderSession = value; }

    public Zensavex.App.Services.AntigravityLaunchOptions? AntigravityLaunch { get => _antigravityLaunch; init => _antigravityLaunch = value; }

    /// <summary>
    /// A launcher project selection. Null on every non-project launch.
    /// </summary>
    public Zensavex.App.Services.ProjectChoice? Project { get => _project; init => _project = value; }

    /// <summary>
    /// The out parameters follow the constructor's parameter order exactly, and positional
    /// deconstruction binds by position. Reordering or inserting one would silently shift values
    /// between same-typed slots, such as the five leading strings. A new axis belongs at the end of
    /// both lists.
    /// </summary>
    public void Deconstruct(
        out string HarnessKind,
        out string CustomCommand,
        out string StartupCommand,
        out string Prompt,
        out string BaseBranch,
        out string Model,
        out string Effort,
        out string PermissionMode,
        out Zensavex.Domain.ValueObjects.CloudSessionRef? CloudSession,
        out bool RunInCloud,
        out System.Guid? ClaudeProfileId,
        out string? ClaudeConfigDir,
        out bool BaseBranchUpdated,
        out Zensavex.App.Services.CodexLaunchOptions? CodexLaunch,
        out Zensavex.App.Services.OpenCodeLaunchOptions? OpenCodeLaunch,
        out bool Ultracode,
        out FolderSessionLaunchChoices? FolderSession,
        out Zensavex.App.Services.AntigravityLaunchOptions? AntigravityLaunch,
        out Zensavex.App.Services.ProjectChoice? Project)
    {
        HarnessKind = _harnessKind;
        CustomCommand = _customCommand;
        StartupCommand = _startupCommand;
        Prompt = _prompt;
        BaseBranch = _baseBranch;
        Model = _model;
        Effort = _effort;
        PermissionMode = _permissionMode;
        CloudSession = _cloudSession;
        RunInCloud = _runInCloud;
        ClaudeProfileId = _claudeProfileId;
        ClaudeConfigDir = _claudeConfigDir;
        BaseBranchUpdated = _baseBranchUpdated;
        CodexLaunch = _codexLaunch;
        OpenCodeLaunch = _openCodeLaunch;
        Ultracode = _ultracode;
        FolderSession = _folderSession;
        AntigravityLaunch = _antigravityLaunch;
        Project = _project;
    }
}

using Zensavex.App.Services;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What is shown when the text model does not answer. The words are not interchangeable — a missing agent and a rejected
/// answer call for opposite things, and reporting one as the other is the bug this type exists to prevent. The row
/// offers exactly what recovers it: a failed generation says to retry, and a model that never runs hands the user to
/// the templates or to plain language.
/// </summary>
public sealed class WorkflowSetupFailureViewModel
{
    /// <summary>What a failure's button is called: retrying is the whole recovery.</summary>
    public const string RetryLabel = "Try again";

    /// <summary>
    /// Shown ahead of the template links when OffersTemplates is set.
    /// </summary>
    public const string TemplatesLeadText = "Or start from a template — it asks a few questions and doesn't use your prompt history:";

    /// <summary>
    /// Starts empty so Hint never concatenates a null lead; the constructor always overwrites it.
    /// </summary>
    public string HintLead { get; } = "";

    public WorkflowSetupFailureViewModel(
        SetupFailure failure,
        bool offersTemplates = true,
        bool analyzingHistory = false,
        string? alternativeLabel = null,
        bool? windows = null)
    {
        ArgumentNullException.ThrowIfNull(failure);

        Failure = failure;
        Kind = failure.Kind;
        OffersTemplates = offersTemplates;
        // An alternativeLabel made only of whitespace counts as no label, here and in
        // AlternativeTitle.
        AlternativeLabel = string.IsNullOrWhiteSpace(alternativeLabel) ? null : alternativeLabel.Trim();

        string engine = SetupTexts.EngineName(failure.Engine);
        Agent = engine;

        // The offer of another agent is made only for a missing agent or a model error; an
        // Alternative on any other kind is ignored.
        if (failure.Alternative is { } other && Kind is SetupFailureKind.CliMissing or SetupFailureKind.Failed)
        {
            string otherName = SetupTexts.EngineName(other);
            AlternativeEngine = other;
            AlternativeTitle = (string.IsNullOrWhiteSpace(alternativeLabel) ? otherName : alternativeLabel.Trim()) + " is installed";
            AlternativeBody = $"It would get the same summary and send it through your configured {otherName} connection.";
            AlternativeAction = $"Use {otherName} instead";
        }

        // Where that agent is documented, so the row can send the user there; Claude's page as the fallback.
        string agentEngine = failure.Engine == "codex" ? "codex" : "claude";
        // Any engine other than "codex" is sent to Claude's page; if no page is known for the
        // engine, Claude's page is used.
        InstallPageUrl = AgentInstallHints.DocsUrlFor(agentEngine) ?? InstallUrl;
        InstallLabel = $"How to install {SetupTexts.EngineName(agentEngine)}";

        (string title, string? hint) = Kind switch
        {
            SetupFailureKind.CliMissing => failure.Alternative is not null
                ? ($"{engine} isn't installed",
                   offersTemplates
                       ? $"{SetupTexts.EngineName(failure.Alternative)} is installed and can answer instead. The templates work without either."
                       : $"{SetupTexts.EngineName(failure.Alternative)} is installed and can answer instead, or install {engine}, then try again.")
                : ("Claude Code or Codex isn't installed",
                   offersTemplates
                       ? "The assistant asks your own Claude Code (or Codex). The templates work without it."
                       : "The assistant asks your own Claude Code (or Codex). Install one, then try again."),

            // Analyzing a summary is not writing a proposal, so the title says which of the two failed.
            SetupFailureKind.Failed => analyzingHistory
                ? (engine + " couldn't analyze the summary", null)
                : (engine + " couldn't answer", null),

            SetupFailureKind.Timeout              => ("The model took too long", "Try again sends a shorter summary of your history."),
            SetupFailureKind.BadOutput          => ("The answer wasn't usable", "The model did not answer in the shape Zensavex asked for. Try again asks again."),
            SetupFailureKind.Aborted            => ("Zensavex was closed mid-answer", "Try again asks the model again from where the conversation was."),
            _                                     => ("The assistant couldn't answer", offersTemplates ? "Try again asks again, or start from a template." : "Try again asks again."),
        };

        Title = title;

        // A fixed hint wins; only kinds without one, here ModelError, get the sign-in command
        // split into lead, command and tail.
        if (hint is not null)
        {
            HintLead = hint;
        }
        else
        {
            (string lead, string command, string tail) = SignInHint(
                failure,
                windows ?? OperatingSystem.IsWindows());
            HintLead = lead;
            HintCommand = command;
            HintTail = tail;
        }

        Message = failure.Message;
    }

    /// <summary>
    /// The sign-in hint, with the command kept together and the syntax matched to the shell in which the command will be
    /// pasted.
    /// </summary>
    private static (string Lead, string Command, string Tail) SignInHint(SetupFailure failure, bool windows)
    {
        // Codex keeps one login, so no profile or config directory enters its command.
        if (failure.Engine == "codex")
        {
            return ("To sign in, run ", "codex login", " in a terminal, then press Try again.");
        }

        string? profile = failure.ProfileName;
        if (profile is null)
        {
            return ("To sign in, run ", "claude", " in a terminal, then press Try again.");
        }

        string? dir = failure.ClaudeConfigDir;
        // The directory is quoted for both shells. PowerShell needs $env: and a separate
        // statement, e.g. $env:CLAUDE_CONFIG_DIR="C:\p"; claude, while POSIX shells take
        // CLAUDE_CONFIG_DIR="/p" claude as a prefix.
        string command = dir is null
            ? "claude"
            : windows
                ? $"$env:CLAUDE_CONFIG_DIR=\"{dir}\"; claude"
                : $"CLAUDE_CONFIG_DIR=\"{dir}\" claude";

        return ($"To sign in to the {profile} profile, run ", command, " in a terminal, then press Try again.");
    }

    public SetupFailure Failure { get; }
    public SetupFailureKind Kind { get; }

    /// <summary>Whose call this is for — so the row can put that agent's logo by its words.</summary>
    public string Agent { get; }

    /// <summary>The engine the offer names (<c>claude</c> or <c>codex</c>) — or null when the row has no other agent to
    /// offer.</summary>
    public string? AlternativeEngine { get; }

    /// <summary>What the offer calls the other agent, when the caller has its own name for it.</summary>
    public string? AlternativeLabel { get; }
    public bool OffersAlternative => AlternativeEngine is not null;
    /// <summary>Which logo the row puts on the button — the alternative's, since that is the agent the button names, and Claude as the fallback.</summary>
    public string AlternativeBrushKey => WorkflowSetupAgents.BrushKeyFor(AlternativeEngine);
    public string? AlternativeTitle { get; }
    public string? AlternativeBody { get; }
    public string? AlternativeAction { get; }
    public string InstallPageUrl { get; }
    public string InstallLabel { get; }

    /// <summary>
    /// Evaluated once at type load; the null-forgiving operator assumes a page for "claude" is
    /// always known.
    /// </summary>
    public static readonly string InstallUrl = AgentInstallHints.DocsUrlFor("claude")!;
    public string Title { get; }
    public string Message { get; }
    public string Hint => HintLead + HintCommand + HintTail;
    public string? HintCommand { get; }
    public string? HintTail { get; }

    /// <summary>
    /// The message is hidden when it only repeats the title: "Couldn't answer." matches a "couldn't
    /// answer" title once trimmed and its trailing dots are dropped.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message)
        && !string.Equals(Message.Trim().TrimEnd('.'), Title, StringComparison.OrdinalIgnoreCase);

    public bool OffersInstall => Kind == SetupFailureKind.CliMissing;

    /// <summary>Whether the row links to the gallery — a missing model never ran, so the guide answers for it too.</summary>
    public bool OffersTemplates { get; }
    /// <summary>
    /// Plain-language description is offered only where the model can be expected to run: not when
    /// it is missing, and not after it has errored.
    /// </summary>
    public bool OffersDescribe => OffersTemplates && !OffersInstall && Kind != SetupFailureKind.Failed;
}

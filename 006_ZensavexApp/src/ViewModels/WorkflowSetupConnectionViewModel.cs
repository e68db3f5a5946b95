using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One program the workflow needs that is not signed in, with the way in: which app it is and how to sign that app in —
/// and nothing else, because that is all this step asks.
/// </summary>
public sealed class WorkflowSetupConnectionViewModel
{
    public WorkflowSetupConnectionViewModel(SetupConnectionHelp help)
    {
        // Help is required, since every property below reads straight through to it.
        ArgumentNullException.ThrowIfNull(help);
        Help = help;
    }

    /// <summary>The help for signing this program in.</summary>
    public SetupConnectionHelp Help { get; }

    public string Title => Help.Title;

    /// <summary>Which program is actually involved, in the trigger's own words — "the pull-request services", say, rather than Zensavex naming something the user never saw.</summary>
    public string Reason => Help.Reason;
    /// <summary>
    /// Whitespace-only reasons count as absent, so the view hides the line rather than showing a
    /// blank.
    /// </summary>
    public bool HasReason => !string.IsNullOrWhiteSpace(Help.Reason);

    /// <summary>How to sign that program in — the steps, in order, each of them a thing to do now.</summary>
    public IReadOnlyList<string> Steps => Help.Steps;

    public string? TokenPageUrl => Help.TokenPageUrl;

    /// <summary>Whether the link button has something to open — the model's own sign-in does not.</summary>
    public bool HasTokenPage => !string.IsNullOrWhiteSpace(Help.TokenPageUrl);

    /// <summary>Whether the way in is Zensavex's own Telegram login, which is driven by code and password rather than a link.</summary>
    public bool IsTelegram => string.Equals(Help.SettingsPane, "telegram", StringComparison.Ordinal);

    /// <summary>Where that settings page is — Automation for Telegram, Accounts for everything else.</summary>
    public string SettingsPath => IsTelegram ? "Settings › Automation" : "Settings › Accounts";
}

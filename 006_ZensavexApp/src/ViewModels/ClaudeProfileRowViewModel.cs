/*
 * Holds the display state of one Claude profile row in the workspace settings: its name, account
 * line, sign-in badge, warning and a Chrome line with its actions. Computed properties read either
 * the immutable ClaudeProfile record or observable fields whose generated setters re-notify the
 * dependent properties named in their attributes. Renamed and ChromeLinked replace the whole
 * Profile with a modified copy and raise notifications by hand, because the attributes do not
 * cover properties that read Profile. Apply fills the sign-in state from an auth status, and
 * ApplyChrome fills the Chrome state.
 */
using System.Collections.ObjectModel;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class ClaudeProfileRowViewModel : ObservableObject
{
    /// <summary>
    /// Hint falls back to one of these when AccountText is blank: the first for the default
    /// profile, the second for any created one.
    /// </summary>
    public const string DefaultAccountHint = "Same account as your terminal";
    public const string CreatedAccountHint = "Its own sign-in";

    /// <summary>
    /// Assigning the backing fields directly seeds them without raising any change notification
    /// during construction.
    /// </summary>
    public ClaudeProfileRowViewModel(ClaudeProfile profile)
    {
        Profile = profile;
        name = profile.Name;
        accountText = profile.AccountText;
    }

    /// <summary>
    /// Only Renamed and ChromeLinked swap this for a modified copy.
    /// </summary>
    public ClaudeProfile Profile { get; private set; }

    public WorkspacesSettingsViewModel? Owner { get; internal set; }

    public Guid Id => Profile.Id;

    public bool IsDefault => Profile.IsDefault;

    public bool IsRemovable => !Profile.IsDefault;

    /// <summary>
    /// Changing Name re-notifies Letter and MoreActionsName, but MoreActionsName reads Profile.Name
    /// rather than this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Letter))]
    [NotifyPropertyChangedFor(nameof(MoreActionsName))]
    private string name;

    /// <summary>The first letter of the name, the way an account's avatar is drawn.</summary>
    public string Letter
    {
        get
        {
            // Trimming first means "  ana" gives "A", and a blank or all-space name gives "?".
            var trimmed = Name.Trim();
            return trimmed.Length > 0
                ? char.ToUpperInvariant(trimmed[0]).ToString()
                : "?";
        }
    }

    /// <summary>For the ⋯ button's tooltip and its name to a screen reader.</summary>
    public string MoreActionsName => "More actions for " + Profile.Name;

    [ObservableProperty]
    private bool isRenaming;

    /// <summary>The profile's name while it is being renamed.</summary>
    public SettingsDraftGroup<string>? RenameDraft { get; internal set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAccountText))]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private string accountText;

    public bool HasAccountText => !string.IsNullOrWhiteSpace(AccountText);

    /// <summary>What the row shows when there is no account text.</summary>
    public string Hint => HasAccountText
        ? AccountText
        : (IsDefault ? DefaultAccountHint : CreatedAccountHint);

    /// <summary>true for a connected badge, false for a disconnected one, null when nothing is confirmed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectedBadge))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectedBadge))]
    private bool? isConnected;

    /// <summary>
    /// A null IsConnected shows neither badge.
    /// </summary>
    public bool ShowConnectedBadge => IsConnected == true;

    public bool ShowDisconnectedBadge => IsConnected == false;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    private string? warning;

    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

    /// <summary>A rename happened, so the chrome lines now name the profile by its new name.</summary>
    internal void Renamed(string newName)
    {
        // The with-expression makes a new record and leaves the old one untouched, so every
        // property that reads Profile has to be notified explicitly below.
        Profile = Profile with { Name = newName };
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(MoreActionsName));
        OnPropertyChanged(nameof(ChromeSetupTitle));
        OnPropertyChanged(nameof(ChromeSetupExplanation));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChromeLine))]
    [NotifyPropertyChangedFor(nameof(ShowSetUpChrome))]
    [NotifyPropertyChangedFor(nameof(ShowOpenChrome))]
    [NotifyPropertyChangedFor(nameof(ShowChangeChrome))]
    private bool chromeAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChromeLine))]
    private bool isSettingUpChrome;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChromeLineText))]
    private string? chromeProfileName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChromeLineText))]
    [NotifyPropertyChangedFor(nameof(ChromeLineAction))]
    private bool chromeHasExtension;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChromeLine))]
    [NotifyPropertyChangedFor(nameof(ChromeLineText))]
    private bool suggestsChromeSetup;

    [ObservableProperty]
    private bool chromeOpened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChromeEnableText))]
    private string? chromeEnableText;

    public bool HasChromeEnableText => !string.IsNullOrWhiteSpace(ChromeEnableText);

    public bool IsChromeLinked => !string.IsNullOrWhiteSpace(Profile.ChromeProfileDirectory);

    /// <summary>
    /// Example: if Chrome is available, no setup is running and nothing is linked, the line shows
    /// only when SuggestsChromeSetup is true.
    /// </summary>
    public bool ShowChromeLine =>
        ChromeAvailable && !IsSettingUpChrome && (IsChromeLinked || SuggestsChromeSetup);

    public bool ShowSetUpChrome => ChromeAvailable && !IsChromeLinked;

    public bool ShowOpenChrome => ChromeAvailable && IsChromeLinked;

    public bool ShowChangeChrome => ChromeAvailable && IsChromeLinked;

    public bool ShowUnlinkChrome => IsChromeLinked;

    /// <summary>
    /// Example: linked, ChromeProfileName null and ChromeHasExtension true gives "Chrome · new
    /// profile · Claude extension added".
    /// </summary>
    public string ChromeLineText => !IsChromeLinked
        ? "Claude in Chrome needs a Chrome profile of its own for this account."
        : "Chrome · " + (ChromeProfileName ?? "new profile") + " · " +
          (ChromeHasExtension ? "Claude extension added" : "Claude extension not added yet");

    public string ChromeLineAction => !IsChromeLinked ? "Set up Chrome…" : "Open Chrome";

    [ObservableProperty]
    private ChromeProfileChoice? selectedChromeChoice;

    public ObservableCollection<ChromeProfileChoice> ChromeChoices { get; } = [];

    public string ChromeSetupTitle => "Claude in Chrome for " + Profile.Name;

    public string ChromeSetupExplanation =>
        "The Claude extension works only with the Claude account it is signed in to, and a " +
        "Chrome profile holds one sign-in. Give " + Profile.Name +
        " a Chrome profile of its own and sign the extension in there" +
        (Profile.AccountEmail is { Length: > 0 } email ? " as " + email + "." : ".");

    public string ChromeStepsText =>
        "In the Chrome window that opened: 1. Add the Claude extension. 2. Sign in to " +
        "claude.ai" + (Profile.AccountEmail is { Length: > 0 } who ? " as " + who : " with this account") +
        ", then open the extension and sign it in. A new Chrome profile is called " +
        "\"Your Chrome\" until you rename it in Chrome.";

    internal void ChromeLinked(string? directory)
    {
        // A blank or whitespace directory is stored as null, so IsChromeLinked turns false and the
        // row counts as unlinked.
        Profile = Profile with { ChromeProfileDirectory = string.IsNullOrWhiteSpace(directory) ? null : directory };
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(IsChromeLinked));
        // These are all the properties here that read IsChromeLinked or
        // Profile.ChromeProfileDirectory, and none of them is covered by an attribute.
        OnPropertyChanged(nameof(ShowChromeLine));
        OnPropertyChanged(nameof(ShowSetUpChrome));
        OnPropertyChanged(nameof(ShowOpenChrome));
        OnPropertyChanged(nameof(ShowChangeChrome));
        OnPropertyChanged(nameof(ShowUnlinkChrome));
        OnPropertyChanged(nameof(ChromeLineText));
        OnPropertyChanged(nameof(ChromeLineAction));
    }

    internal void ApplyChrome(
        bool available, string? profileName, bool hasExtension, bool suggestsSetup)
    {
        ChromeAvailable = available;
        ChromeProfileName = profileName;
        ChromeHasExtension = hasExtension;
        // Setup is never suggested for the default profile or for one that is already linked,
        // whatever the caller passes in.
        SuggestsChromeSetup = suggestsSetup && !IsDefault && !IsChromeLinked;
        // This is raised once more unconditionally, because generated setters stay silent when a
        // value is unchanged, and the text also depends on IsChromeLinked.
        OnPropertyChanged(nameof(ChromeLineText));
    }

    public void Apply(ClaudeAuthStatus status)
    {
        // On an error, AccountText keeps its previous value, and only the badge and warning
        // change.
        if (status.Error is not null)
        {
            // This profile could not be checked right now. Say nothing about its
            // sign-in — a wrong answer here is worse than no answer.
            IsConnected = null;
            Warning = status.Error;
            return;
        }

        Warning = null;
        IsConnected = status.LoggedIn;
        AccountText = status.LoggedIn
            ? string.Join(" · ", new[] { status.Email, status.AccountLabel }
                .Where(part => !string.IsNullOrWhiteSpace(part)))
            : "Not signed in";

        // A signed-in account whose CLI knows neither field has nothing else to say.
        if (string.IsNullOrWhiteSpace(AccountText))
        {
            // This is reached only when the user is signed in and both fields are blank, since the
            // signed-out text is never blank.
            AccountText = "Signed in";
        }
    }
}

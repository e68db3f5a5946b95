using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the Claude profile manager: a profile plus its transient auth state (the
/// signed-in account, an error, whether a test is in flight). Not persisted.
/// </summary>
public partial class ClaudeProfileRowViewModel : ObservableObject
{
    public ClaudeProfileRowViewModel(ClaudeProfile profile)
    {
        // Kept for callers that need more of the profile than this row exposes; Id and IsDefault
        // read through it rather than copying.
        Profile = profile;
        Name = profile.Name;
        AccountText = DescribeAccount(profile);
    }

    public ClaudeProfile Profile { get; }

    public Guid Id => Profile.Id;

    public bool IsDefault => Profile.IsDefault;

    /// <summary>True when this row can be removed; the Default profile never can.</summary>
    public bool IsRemovable => !Profile.IsDefault;

    [ObservableProperty]
    private string name;

    // ----- Auth state -----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAccountText))]
    private string? accountText;

    /// <summary>True / false / unknown (null) after a test.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowConnectedBadge), nameof(ShowDisconnectedBadge))]
    private bool? isConnected;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))]
    private string? warning;

    /// <summary>True when there is text to show in the account line.</summary>
    public bool HasAccountText => !string.IsNullOrWhiteSpace(AccountText);

    /// <summary>Drives which connection badge is shown.</summary>
    public bool ShowConnectedBadge => IsConnected == true;

    public bool ShowDisconnectedBadge => IsConnected == false;

    /// <summary>True when there is a non-fatal problem to show after a test (the check failed).</summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

    /// <summary>Applies the outcome of a connection test.</summary>
    public void Apply(ClaudeAuthStatus status)
    {
        // An error means the check itself failed, so the connection state becomes unknown (both
        // badges hide) and the account line is left as it was.
        if (status.Error is not null)
        {
            IsConnected = null;
            Warning = status.Error;
            return;
        }

        Warning = null;
        IsConnected = status.LoggedIn;
        AccountText = status.LoggedIn
            ? string.Join(" · ", new[] { status.Email, status.AccountLabel }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : "Not signed in";
        // Signed in with neither email nor label leaves an empty join; this keeps the line
        // visible.
        if (string.IsNullOrWhiteSpace(AccountText))
        {
            AccountText = "Signed in";
        }
    }

    /// <summary>The static account line shown under the name before any test is run.</summary>
    private static string? DescribeAccount(ClaudeProfile profile)
    {
        // A stored account text wins over the default wording, even on the Default profile.
        if (profile.AccountText is { } custom)
        {
            return custom;
        }

        // Non-default profiles without custom text show no account line until a test runs.
        return profile.IsDefault ? "Uses the same Claude account and settings as your terminal" : null;
    }
}

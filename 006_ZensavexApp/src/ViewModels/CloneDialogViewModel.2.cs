using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the "Clone repository" dialog. Gathers a repository URL, a destination folder
/// and a directory name, then asks the host to close with the requested clone.
/// </summary>
public partial class CloneDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public CloneDialogViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    /// <summary>The requested clone, populated when the user confirms the dialog.</summary>
    public CloneRepositoryRequest? Result { get; private set; }

    /// <summary>Host callback that closes the dialog; argument is the dialog's dialog result.</summary>
    public Action<bool>? RequestClose { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))]
    private string url = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))]
    private string parentDirectory = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))]
    private string name = string.Empty;

    [ObservableProperty]
    private string branch = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>The last name that was auto-filled, so a user-typed name is never overwritten.</summary>
    private string _lastAutoName = string.Empty;

    /// <summary>
    /// Branch is left out on purpose: it is optional and becomes null when blank.
    /// </summary>
    public bool CanClone =>
        !IsBusy
        && !string.IsNullOrWhiteSpace(Url)
        && !string.IsNullOrWhiteSpace(ParentDirectory)
        && !string.IsNullOrWhiteSpace(Name);

    [RelayCommand]
    private async Task BrowseParentAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            // A blank or null result means the picker was dismissed, so the typed path is kept.
            var chosen = await picker.PickFolderAsync("Select destination folder");
            if (!string.IsNullOrWhiteSpace(chosen))
            {
                ParentDirectory = chosen;
            }
        }
        catch
        {
            // Folder picking is best-effort; the text box still accepts a typed path.
        }
    }

    [RelayCommand]
    private void Clone()
    {
        // The command can still be invoked while the button state is stale, so the rule is checked
        // again here.
        if (!CanClone)
        {
            return;
        }

        ErrorMessage = null;
        // Values are trimmed here rather than as they are typed, so editing is not disturbed; a
        // blank branch is sent as null.
        Result = new CloneRepositoryRequest(
            Url.Trim(),
            ParentDirectory.Trim(),
            Name.Trim(),
            string.IsNullOrWhiteSpace(Branch) ? null : Branch.Trim());
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Derives a default directory name from a repository URL: the part after the last '/' or
    /// ':' with any trailing ".git" removed (e.g. "https://github.com/dotnet/runtime.git" →
    /// "runtime", "git@github.com:dotnet/runtime.git" → "runtime").
    /// </summary>
    internal static string DeriveName(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        var trimmed = url.Trim().TrimEnd('/', '\\');
        if (trimmed.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            // The ".git" check is case-insensitive, so "Repo.GIT" gives "Repo".
            trimmed = trimmed[..^".git".Length];
        }

        // ':' is a separator so scp-style URLs such as "git@host:repo.git" give "repo"; a bare
        // "repo" with no separator is returned whole.
        var separator = trimmed.LastIndexOfAny(['/', '\\', ':']);
        return separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
    }

    partial void OnUrlChanged(string value)
    {
        // Auto-fill the directory name from the URL until the user edits it themselves.
        if (string.IsNullOrEmpty(Name) || string.Equals(Name, _lastAutoName, StringComparison.Ordinal))
        {
            var derived = DeriveName(value);
            // Remembered before Name is set, so a Name equal to this value counts as auto-filled
            // and keeps tracking the URL; any other text the user types stops the auto-fill.
            _lastAutoName = derived;
            Name = derived;
        }
    }
}

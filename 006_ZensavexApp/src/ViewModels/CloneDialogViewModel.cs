using System.Diagnostics.CodeAnalysis;

using Zensavex.Application.Dto;
using Zensavex.Application.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>Drives the "Clone repository" dialog: validates the inputs and exposes the resulting <see cref="CloneRepositoryRequest"/>.</summary>
public partial class CloneDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClone))]
    private bool isBusy;
    [ObservableProperty] private string errorMessage;

    /// <summary>The request the caller should execute when the dialog is dismissed via the Clone button, or <see langword="null"/> if cancelled.</summary>
    public CloneRepositoryRequest? Result { get; private set; }

    /// <summary>Invoked with <see langword="true"/> when the user hits Clone (after validation) or <see langword="false"/> on cancel. The dialog host wires this up.</summary>
    public Action<bool>? RequestClose { get; set; }

    public bool CanClone => !IsBusy
        && !string.IsNullOrWhiteSpace(Url)
        && !string.IsNullOrWhiteSpace(ParentDirectory)
        && !string.IsNullOrWhiteSpace(Name);

    /// <summary>
    /// Holds the last name derived from the URL. It lets OnUrlChanged tell an auto-filled name from
    /// one the user edited.
    /// </summary>
    private string _lastAutoName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClone))]
    private string url = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClone))]
    private string parentDirectory = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClone))]
    private string name = string.Empty;

    [ObservableProperty] private string branch = string.Empty;

    public CloneDialogViewModel(IServiceScopeFactory scopeFactory)

    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// The name is only replaced while it is empty or still equals the last auto-filled value, so a
    /// name the user typed survives later URL edits.
    /// </summary>
    partial void OnUrlChanged(string value)
    {
        // Auto-fill the working copy name from the URL until the user starts editing it manually.
        if (string.IsNullOrEmpty(Name) || string.Equals(Name, _lastAutoName, StringComparison.Ordinal))
        {
            var derived = DeriveName(value);
            _lastAutoName = derived;
            Name = derived;
        }
    }

    [RelayCommand]
    private async Task BrowseParentAsync()
    {
        try
        {
            // The scope is per call and is disposed once the picker returns.
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var result = await picker.PickFolderAsync("Select destination folder");
            if (!string.IsNullOrWhiteSpace(result))
            {
                ParentDirectory = result;
            }
        }
        catch
        {
            // Presenter unavailable or folder picker failed — ignore; user can type manually.
        }
    }

    [RelayCommand]
    private void Clone()
    {
        // The command declares no CanExecute, so it can run with incomplete input. This guard
        // keeps Result null in that case.
        if (!CanClone)
        {
            return;
        }

        ErrorMessage = null;
        // Every field is trimmed, and a blank branch becomes null rather than an empty string.
        Result = new CloneRepositoryRequest(
            Url.Trim(),
            ParentDirectory.Trim(),
            Name.Trim(),
            string.IsNullOrWhiteSpace(Branch) ? null : Branch.Trim());
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Derives a default working copy name from a repository URL.</summary>
    internal static string DeriveName(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        var trimmed = url.Trim().TrimEnd('/', '\\');
        if (trimmed.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the 4-character ".git" suffix. An input of just ".git" yields an empty name,
            // which keeps CanClone false.
            trimmed = trimmed[..^4];
        }

        // ':' is included for scp-style addresses: "git@host:repo.git" gives "repo". With no
        // separator, the whole trimmed string is the name.
        var lastSeparator = trimmed.LastIndexOfAny(['/', '\\', ':']);
        return lastSeparator >= 0 ? trimmed[(lastSeparator + 1)..] : trimmed;
    }
}

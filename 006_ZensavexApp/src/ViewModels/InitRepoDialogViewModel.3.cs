using System.Collections.ObjectModel;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the "create a new repository" dialog. Asks for a folder, an optional default
/// branch and an optional .gitignore template, then hands back an <see cref="InitRepositoryRequest"/>.
/// </summary>
public partial class InitRepoDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Changing Path re-raises CanInit so the confirm button updates as the user types.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanInit))] private string path = string.Empty;
    [ObservableProperty] private string defaultBranch = "main";

    /// <summary>"None" or the name of a bundled .gitignore template.</summary>
    [ObservableProperty] private string selectedGitignoreTemplate = "None";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanInit))] private bool isBusy;
    [ObservableProperty] private string? errorMessage;

    public InitRepoDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>Set when the dialog is confirmed; null when cancelled.</summary>
    public InitRepositoryRequest? Result { get; private set; }

    public Action<bool>? RequestClose { get; set; }

    public bool CanInit => !IsBusy && !string.IsNullOrWhiteSpace(Path);

    public ObservableCollection<string> GitignoreTemplates { get; } =
        new() { "None", ".NET", "Node", "Python" };

    [RelayCommand]
    private async Task BrowsePathAsync()
    {
        // Any failure from the picker is swallowed, so a failed browse leaves Path unchanged and
        // the dialog open.
        try
        {
            // The picker comes from a fresh scope each time and is disposed when the method
            // returns.
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var folder = await picker.PickFolderAsync("Select folder for the new repository");
            // A blank or cancelled pick keeps the previously typed path.
            if (!string.IsNullOrWhiteSpace(folder))
                Path = folder!;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void Init()
    {
        // Re-checked here because the command can run without the button's enabled state being
        // consulted.
        if (!CanInit) return;
        ErrorMessage = null;
        // A blank branch is sent as null, not as an empty name, so the request carries no branch
        // at all.
        Result = new InitRepositoryRequest(
            Path.Trim(),
            string.IsNullOrWhiteSpace(DefaultBranch) ? null : DefaultBranch.Trim(),
            GitignoreContentFor(SelectedGitignoreTemplate));
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Maps a template name to the bundled .gitignore content ("None" → null).</summary>
    internal static string? GitignoreContentFor(string template) => template switch
    {
        ".NET" => "bin/\nobj/\n*.user\n.vs/\n",
        "Node" => "node_modules/\ndist/\n.env\nnpm-debug.log*\n",
        "Python" => "__pycache__/\n*.py[cod]\n.venv/\nbuild/\ndist/\n",
        _ => null     // "None"
    };
}

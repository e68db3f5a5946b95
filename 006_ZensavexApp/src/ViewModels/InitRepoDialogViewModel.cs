using System.Collections.ObjectModel;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>The dialog for creating a new repository: path, initial branch and an optional <c>.gitignore</c> starter.</summary>
public partial class InitRepoDialogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>The <c>.gitignore</c> templates offered by the dialog ("None" writes no file).</summary>
    public ObservableCollection<string> GitignoreTemplates { get; } = ["None", ".NET", "Node", "Python"];

    /// <summary>Where to create the repository (an editable path, with a folder picker).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInit))]
    public partial string Path { get; set; } = string.Empty;

    /// <summary>The initial branch name (defaults to <c>main</c>; Git's default when left to it).</summary>
    [ObservableProperty]
    public partial string DefaultBranch { get; set; } = "main";

    /// <summary>The <c>.gitignore</c> starter to seed ("None" to skip).</summary>
    [ObservableProperty]
    public partial string SelectedGitignoreTemplate { get; set; } = "None";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInit))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>The configured request once <c>Init</c> is chosen (set by the Init command).</summary>
    public InitRepositoryRequest? Result { get; private set; }

    /// <summary>Set by the dialog host; called with the dialog result when the user chooses Init or Cancel.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Both IsBusy and Path notify this property, so bindings refresh when either changes.
    /// </summary>
    public bool CanInit => !IsBusy && !string.IsNullOrWhiteSpace(Path);

    /// <summary>Creates the view-model with its services.</summary>
    public InitRepoDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    private async Task BrowsePathAsync()
    {
        try
        {
            // A fresh scope per pick, so the picker resolved from it is disposed with the scope
            // once the await completes.
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var path = await picker.PickFolderAsync("Select folder for the new repository");
            // A dismissed picker yields null or blank, which leaves any typed path unchanged.
            if (!string.IsNullOrWhiteSpace(path))
                Path = path;
        }
        catch
        {
            // Folder picking is best-effort; the editable path field remains the fallback.
        }
    }

    [RelayCommand]
    private void Init()
    {
        // Re-checked here because the command carries no CanExecute, so it can run while busy or
        // with a blank path.
        if (!CanInit)
            return;
        ErrorMessage = null;
        // A blank branch becomes null so Git picks its default; an unknown template yields null
        // content and no file.
        Result = new InitRepositoryRequest(
            Path: Path.Trim(),
            DefaultBranch: string.IsNullOrWhiteSpace(DefaultBranch) ? null : DefaultBranch.Trim(),
            GitignoreContent: GitignoreContentFor(SelectedGitignoreTemplate));
        // Result is set first so the host can read it when it receives true.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    /// <summary>The <c>.gitignore</c> content for a template, or <c>null</c> for "None".</summary>
    internal static string? GitignoreContentFor(string template) =>
        template switch
        {
            ".NET" => "bin/\nobj/\n*.user\n.vs/\n",
            "Node" => "node_modules/\ndist/\n.env\nnpm-debug.log*\n",
            "Python" => "__pycache__/\n*.py[cod]\n.venv/\nbuild/\ndist/\n",
            _ => null,
        };
}

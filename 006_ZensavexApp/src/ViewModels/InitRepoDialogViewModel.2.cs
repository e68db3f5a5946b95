/*
 * Dialog state for initializing a git repository: a path, a default branch and an optional
 * gitignore template picked from the service's list. CanInit needs both path and branch to be
 * non-blank. InitCommand runs GitInitService.InitAsync and waits for it, showing the error on
 * failure. BrowsePath fills Path from a folder picker, but only after StorageProvider has been
 * assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Zensavex.Application.Services;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class InitRepoDialogViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInit))]
    private string path = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInit))]
    private string defaultBranch = "main";

    public ObservableCollection<string> GitignoreTemplates { get; }

    [ObservableProperty]
    private string? selectedGitignoreTemplate;

    [ObservableProperty]
    private string? errorMessage;

    public GitInitService GitInitService { get; }

    public IStorageProvider? StorageProvider { get; set; }

    public IRelayCommand CancelCommand { get; }
    public IRelayCommand InitCommand { get; }

    /// <summary>
    /// Path and DefaultBranch both re-announce this through NotifyPropertyChangedFor, so a
    /// whitespace-only value disables Init.
    /// </summary>
    public bool CanInit => !string.IsNullOrWhiteSpace(Path) && !string.IsNullOrWhiteSpace(DefaultBranch);

    public InitRepoDialogViewModel(string resolvedPath)
    {
        GitInitService = new GitInitService();
        Path = resolvedPath;

        // The template list is read once, when the dialog is built.
        GitignoreTemplates = new ObservableCollection<string>(GitInitService.GetTemplates());

        CancelCommand = new RelayCommand(() => { });
        InitCommand = new RelayCommand(() =>
        {
            // A blank template selection is passed as null. GetAwaiter().GetResult() blocks the
            // calling thread until the init finishes.
            var result = GitInitService.InitAsync(
                Path, DefaultBranch,
                string.IsNullOrWhiteSpace(SelectedGitignoreTemplate) ? null : SelectedGitignoreTemplate,
                true).GetAwaiter().GetResult();

            if (!result.Success)
            {
                ErrorMessage = result.Error;
            }
        });
    }

    [RelayCommand]
    private async Task BrowsePathAsync()
    {
        // With no storage provider assigned, browsing does nothing.
        if (StorageProvider == null) return;

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        // Only the first picked folder is used. A folder with no local path leaves Path unchanged.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } localPath)
            Path = localPath;
    }
}

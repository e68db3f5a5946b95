/*
 * Backs a dialog that collects the target paths and options for turning an existing repository
 * directory into a bare repository plus a primary worktree. The constructor proposes both paths
 * beside the original directory. LoadAsync then asks IRepoService whether the directory is clean
 * and may fill in a missing default branch, which recomputes the paths. Migrate packs the trimmed
 * values into Result and closes with true, while Cancel closes with false without setting Result.
 */
using System.IO;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class MigrateToWorktreeDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly string _originalCanonicalPath;
    private readonly IServiceScopeFactory _scopeFactory;

    public MigrateToWorktreeRequest? Result { get; private set; }
    /// <summary>
    /// Hides the base member of the same name; Migrate and Cancel invoke only this one, so the host
    /// must set it here.
    /// </summary>
    public new Action<bool>? RequestClose { get; set; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanMigrate))] private bool _isLoading;
    /// <summary>
    /// Starts true, so CanMigrate can already be true before LoadAsync has run.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanMigrate))][NotifyPropertyChangedFor(nameof(IsDirty))] private bool _isClean = true;
    [ObservableProperty] private bool _removeOriginalDirectory;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private string _originalPath = string.Empty;
    [ObservableProperty] private string _barePath = string.Empty;
    [ObservableProperty] private string _primaryWorktreePath = string.Empty;
    [ObservableProperty] private string? _originUrl;
    [ObservableProperty] private string? _defaultBranch;

    public bool IsDirty => !IsClean;
    public bool CanMigrate => !IsLoading && IsClean && !string.IsNullOrWhiteSpace(BarePath) && !string.IsNullOrWhiteSpace(PrimaryWorktreePath);

    public MigrateToWorktreeDialogViewModel(
        Guid repositoryId,
        string originalCanonicalPath,
        string? defaultBranch,
        string? originUrl,
        IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _originalCanonicalPath = originalCanonicalPath;
        _scopeFactory = scopeFactory;

        OriginalPath = originalCanonicalPath;
        DefaultBranch = defaultBranch;
        OriginUrl = originUrl;

        // Default target paths next to the original directory.
        var (bare, primary) = DeriveTargetPaths(originalCanonicalPath, defaultBranch);
        BarePath = bare;
        PrimaryWorktreePath = primary;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            // The scope is disposed when LoadAsync returns, so the service is resolved fresh for
            // each call.
            using var scope = _scopeFactory.CreateScope();
            var repoService = scope.ServiceProvider.GetRequiredService<IRepoService>();

            var precheck = await repoService.InspectForMigrationAsync(_originalCanonicalPath, DefaultBranch, cancellationToken);
            IsClean = precheck.IsClean;
            // Only a branch missing from the constructor is replaced, and recomputing overwrites
            // any paths already shown or edited.
            if (string.IsNullOrWhiteSpace(DefaultBranch) && !string.IsNullOrWhiteSpace(precheck.DefaultBranch))
            {
                DefaultBranch = precheck.DefaultBranch;
                var (bare, primary) = DeriveTargetPaths(_originalCanonicalPath, DefaultBranch);
                BarePath = bare;
                PrimaryWorktreePath = primary;
            }
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is reported through ErrorMessage instead of
            // propagating to the caller.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Migrate()
    {
        // The generated command has no CanExecute, so the same gate is checked here.
        if (!CanMigrate) return;

        ErrorMessage = null;
        Result = new MigrateToWorktreeRequest(
            _repositoryId,
            BarePath.Trim(),
            PrimaryWorktreePath.Trim(),
            string.IsNullOrWhiteSpace(OriginUrl) ? null : OriginUrl.Trim(),
            string.IsNullOrWhiteSpace(DefaultBranch) ? null : DefaultBranch.Trim(),
            RemoveOriginalDirectory);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    private static (string bare, string primary) DeriveTargetPaths(string originalPath, string? defaultBranch)
    {
        // Trimming the trailing separator keeps GetFileName from returning empty: "C:\src\app\"
        // with branch "feature/x" gives parent "C:\src", name "app", bare "C:\src\app.git" and
        // primary "C:\src\app-feature-x".
        var trimmed = originalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(trimmed) ?? string.Empty;
        var name = Path.GetFileName(trimmed);
        // A null or blank branch falls back to "main".
        var branch = SafePathSegment(defaultBranch) ?? "main";

        var bare = Path.Combine(parent, name + ".git");
        var primary = Path.Combine(parent, name + "-" + branch);
        return (bare, primary);
    }

    private static string? SafePathSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Replace path separators so the branch name stays a single path segment.
        var safe = value.Replace('/', '-').Replace('\\', '-').Trim();
        return safe.Length > 0 ? safe : null;
    }
}

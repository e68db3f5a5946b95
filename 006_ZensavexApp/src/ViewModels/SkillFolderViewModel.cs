using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.App.Services.Skills;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The pane's middle column: the selected folder's tree (SKILL.md pinned first)
/// and, below it, a read-only preview of the selected file. All reading goes
/// through ISkillFolderReader.
/// </summary>
public partial class SkillFolderViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private string? _directory;
    /// <summary>
    /// Bumped on every directory change; async results carrying an older value are dropped, so a
    /// slow read can't fill the pane for a folder no longer shown.
    /// </summary>
    private int _seq;
    private CancellationTokenSource? _cts;

    public ObservableCollection<SkillFileRowViewModel> Files { get; } = new();

    // Services are resolved from a fresh scope per use rather than held here.
    public SkillFolderViewModel(IServiceScopeFactory? scopeFactory = null)
    {
        _scopeFactory = scopeFactory;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingSkillFile),
        nameof(IsMarkdownPreview), nameof(IsTextPreview), nameof(IsMessagePreview))]
    private SkillFileRowViewModel? _selectedFile;

    [ObservableProperty] private bool _showFiles;
    [ObservableProperty] private string? _moreLabel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMarkdownPreview),
        nameof(IsTextPreview), nameof(IsMessagePreview))]
    private SkillFilePreview? _preview;

    [ObservableProperty] private string? _previewMarkdown;
    [ObservableProperty] private string? _previewMessage;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenExternallyCommand))]
    private bool _canOpenExternally;

    /// <summary>
    /// The pane's own preview (SKILL.md below the tree) shows exactly when no
    /// file row is selected — i.e. selection is null or the SKILL.md row — so the
    /// two stacked previews never both read as "the preview".
    /// </summary>
    public bool IsShowingSkillFile => SelectedFile == null || SelectedFile.IsSkillFile;
    public bool IsMarkdownPreview => !IsShowingSkillFile && Preview?.Kind == SkillFilePreviewKind.Markdown;
    public bool IsTextPreview => !IsShowingSkillFile && Preview?.Kind == SkillFilePreviewKind.Text;
    public bool IsMessagePreview => !IsShowingSkillFile && Preview is not null
        && Preview.Kind != SkillFilePreviewKind.Markdown && Preview.Kind != SkillFilePreviewKind.Text;

    /// <summary>
    /// The selected file's directory, the base for the body viewer's image paths.
    /// </summary>
    public string? PreviewImageBasePath
    {
        get
        {
            var full = Preview?.FullPath;
            return string.IsNullOrEmpty(full) ? null : Path.GetDirectoryName(full);
        }
    }

    /// <summary>
    /// Clears the previous file's state at once, so an old preview never shows under a new
    /// selection while the read is pending.
    /// </summary>
    partial void OnSelectedFileChanged(SkillFileRowViewModel? value)
    {
        Preview = null;
        PreviewMarkdown = null;
        PreviewMessage = null;
        CanOpenExternally = false;
        // SKILL.md is previewed by the pane itself, so selecting it starts no read here.
        if (value is null || value.IsSkillFile || _directory is null)
            return;
        _ = PreviewAsync(value, _directory, _seq);
    }

    /// <summary>
    /// Loads the tree for the given folder. Safe to call repeatedly — no-op when
    /// the directory is unchanged, and any in-flight file preview is cancelled
    /// when it does change.
    /// </summary>
    public async Task LoadAsync(string? directory)
    {
        // Ordinal comparison: a path that differs only in case counts as a new folder and reloads.
        if (string.Equals(_directory, directory, StringComparison.Ordinal))
            return;
        _directory = directory;
        // Increment before any await so a concurrent earlier load sees the mismatch and stops.
        var seq = ++_seq;
        // Cancels an in-flight file preview; the list read below has no token and is discarded via
        // the sequence check instead.
        _cts?.Cancel();
        Files.Clear();
        SelectedFile = null;
        Preview = null;
        ShowFiles = false;
        MoreLabel = null;
        if (directory is null || _scopeFactory is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            if (scope.ServiceProvider.GetService<ISkillFolderReader>() is not { } reader)
                return;
            var listing = await reader.ListAsync(directory);
            // A newer LoadAsync ran during the await; its own results win.
            if (seq != _seq)
                return;
            foreach (var entry in listing.Entries)
                Files.Add(new SkillFileRowViewModel(entry));
            // Hidden while SKILL.md is the only entry.
            ShowFiles = Files.Count > 1 || listing.MoreCount > 0;
            // With MoreIsLowerBound set, the count is a floor, e.g. 200 shows as "…and 200+ more".
            MoreLabel = listing.MoreCount == 0 ? null
                : $"…and {(listing.MoreIsLowerBound ? $"{listing.MoreCount}+" : listing.MoreCount.ToString())} more" +
                  " — Reveal the folder to see them";
        }
        catch (Exception)
        {
            // Non-fatal: the tree just stays blank rather than breaking the pane.
        }
    }

    private async Task PreviewAsync(SkillFileRowViewModel row, string directory, int seq)
    {
        // Only one preview read runs at a time; starting a new one cancels the last.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // Only reached from OnSelectedFileChanged after _directory is set, which LoadAsync
            // does only when _scopeFactory is non-null.
            using var scope = _scopeFactory!.CreateScope();
            if (scope.ServiceProvider.GetService<ISkillFolderReader>() is not { } reader)
                return;
            var preview = await reader.ReadAsync(directory, row.RelativePath, cts.Token);
            // Both checks are needed: the sequence catches a folder change, the reference check
            // catches a different file chosen in the same folder.
            if (seq != _seq || !ReferenceEquals(SelectedFile, row))
                return;
            Preview = preview;
            // The image base path derives from the preview; announce it too.
            OnPropertyChanged(nameof(PreviewImageBasePath));
            PreviewMarkdown = preview.Kind == SkillFilePreviewKind.Markdown && preview.Text is { } text
                ? InboxPanelViewModel.StripImages(text, keepLocalFiles: true)
                : null;
            var full = preview.FullPath;
            // Existence is checked again here because the reader's result can be stale by the time
            // it returns.
            CanOpenExternally = !string.IsNullOrEmpty(full) && File.Exists(full) &&
                SkillFileOpenPolicy.CanOpenExternally(full);
            // Markdown and Text map to null, so the message line appears only for the kinds that
            // can't be displayed.
            PreviewMessage = preview.Kind switch
            {
                SkillFilePreviewKind.Binary => "A binary file — it isn't shown here.",
                SkillFilePreviewKind.TooLarge => "Too large to preview here (over 64 KB).",
                SkillFilePreviewKind.LinkedFolder => "A link — Zensavex doesn't follow links inside a skill.",
                SkillFilePreviewKind.NotFound => "The file is gone. Refresh the list.",
                SkillFilePreviewKind.LinkedOutside => "This path leaves the skill's folder, so it isn't read.",
                SkillFilePreviewKind.Offline => "Not downloaded yet — opening it would download it from the cloud.",
                SkillFilePreviewKind.Failed => "Zensavex can't read this file.",
                _ => null,
            };
            // When the file can't be opened either, point at Reveal instead.
            if (PreviewMessage is not null && !CanOpenExternally)
                PreviewMessage += " Use Reveal to see it in the folder.";
        }
        catch (OperationCanceledException)
        {
            // Switched files mid-read — the newer preview owns the pane.
        }
        catch (Exception)
        {
            // A failure from a superseded folder must not overwrite the current pane's message.
            if (seq == _seq)
            {
                PreviewMessage = "Zensavex can't read this file.";
            }
        }
    }

    // The tree's context actions: open in the default app / reveal in the
    // file manager.

    [RelayCommand(CanExecute = nameof(CanOpenExternally))]
    private Task OpenExternallyAsync() => WithOpener((o, full) => o.OpenFileAsync(full, CancellationToken.None));

    /// <summary>
    /// Reveal has no CanExecute, so it stays available for files that can't be opened, as the
    /// preview messages suggest.
    /// </summary>
    [RelayCommand]
    private Task RevealFileAsync() => WithOpener((o, full) => o.OpenFolderAsync(Path.GetDirectoryName(full) ?? full, CancellationToken.None));

    private Task WithOpener(Func<IFilesystemOpener, string, Task> action)
    {
        // Prefers the reader's resolved path; before any preview arrives it falls back to joining
        // the folder and the row's relative path.
        var full = Preview?.FullPath is { Length: > 0 } previewPath ? previewPath
            : (SelectedFile is { } r && _directory is not null ? Path.Combine(_directory, r.RelativePath) : null);
        if (full is null || _scopeFactory is null)
            return Task.CompletedTask;
        return RunGuardedAsync(async () =>
        {
            // The scope lives as long as the async action, so it is disposed in finally rather
            // than by a using around the lambda.
            var scope = _scopeFactory.CreateScope();
            try
            {
                if (scope.ServiceProvider.GetService<IFilesystemOpener>() is { } opener)
                    await action(opener, full);
            }
            finally
            {
                scope?.Dispose();
            }
        });
    }
}

public sealed class SkillFileRowViewModel(SkillFileEntry entry)
{
    public SkillFileEntry Entry { get; } = entry;

    public string RelativePath => Entry.RelativePath;
    /// <summary>The manifest itself — pinned first and never a tree target.</summary>
    public bool IsSkillFile => string.Equals(Entry.RelativePath, "SKILL.md", StringComparison.OrdinalIgnoreCase);

    public string Label => Entry.Kind switch
    {
        SkillFileKind.Link or SkillFileKind.LinkToDirectory => $"{Entry.RelativePath}  ↪ link (not followed)",
        SkillFileKind.LinkBroken => $"{Entry.RelativePath}  ↪ broken link",
        // A subfolder isn't listed and gets no preview — say why it's bare.
        SkillFileKind.Directory => $"{Entry.RelativePath}/  (not listed)",
        _ => Entry.RelativePath,
    };
}

using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Review-body-mode content for <see cref="Tabs.Plugins.Sessions.FolderSessionReviewTabViewModel"/>.
/// Hosts the captured-baseline header (reusing <see cref="WorktreeDetailView"/> for status verdict
/// + 10 s fingerprint poller + double-delete guard) above a focused diff viewer (reusing the
/// per-row <see cref="DiffPane"/>) showing selectable file paths from the baseline commit.
///
/// File tree is intentionally NOT re-derived — paths only. Wiring a navigator that re-implements
/// <c>LeanDiffStateInspector</c> is a follow-up; the review surface is "did the session correctly
/// edit baseline content?", which the file paths + diffs already answer.
/// </summary>
public partial class FolderSessionReviewView : UserControl
{
    public FolderSessionReviewView()
    {
        InitializeComponent();
    }

    private FolderSessionReviewTabViewModel? _wiredVm;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Only rewire when the view model instance actually changes; a repeated DataContext
        // notification with the same instance must not subscribe the handlers twice, or each
        // selection would open the diff twice.
        if (!ReferenceEquals(_wiredVm, DataContext))
        {
            if (_wiredVm is not null)
            {
                WorktreeView.SelectedNodeChanged -= OnSelectedNodeChanged;
                DiffPaneView.CloseRequested -= OnDiffClosed;
            }
            _wiredVm = DataContext as FolderSessionReviewTabViewModel;
            if (_wiredVm is not null)
            {
                WorktreeView.SelectedNodeChanged += OnSelectedNodeChanged;
                DiffPaneView.CloseRequested += OnDiffClosed;
            }
        }

        // Reloads on every DataContext change, including when the new context is null or another
        // type; LoadReviewAsync returns early then.
        _ = LoadReviewAsync();
    }

    private async System.Threading.Tasks.Task LoadReviewAsync()
    {
        if (DataContext is not FolderSessionReviewTabViewModel vm) return;
        try
        {
            var detail = await vm.LoadWorktreeAsync();
            WorktreeView.DataContext = detail;
            await WorktreeView.LoadAsync();
        }
        catch
        {
            // Any failure while loading clears the header rather than leaving a previous session's
            // detail on screen.
            WorktreeView.DataContext = null;
        }
    }

    private void OnSelectedNodeChanged(object? sender, FileTreeNode node)
    {
        if (DataContext is not FolderSessionReviewTabViewModel vm) return;

        WorktreeDetailViewModel? detail = WorktreeView.TreeView.ViewModel;
        // Without a repo root the diff gets no file path, and the parent folder is used as the
        // repository instead.
        string? path = detail?.RepoRoot is null
            ? null
            : Path.Combine(detail.RepoRoot, node.RelativePath);

        // The token compares the captured base commit against HEAD, so the diff shows everything
        // the session changed since the snapshot.
        var diffVm = new DiffPaneViewModel(
            repoRoot: detail?.RepoRoot ?? vm.ParentFolder,
            token: DiffCommandFactory.TokenForWorktree(detail?.Worktree?.BaseSha, "HEAD"),
            filePath: path,
            parentLabel: BuildBreadcrumb(detail?.Worktree, node),
            onOpenInTab: null);

        // Re-use the standard DiffPane lifecycle: hand the VM over and let it self-load on
        // attach. Hiding the tree until the diff is picked keeps the review focused.
        DiffPaneView.DataContext = diffVm;
        DiffPaneView.LoadAsync();
        DiffPaneView.IsVisible = true;
    }

    private void OnDiffClosed(object? sender, EventArgs e)
    {
        DiffPaneView.IsVisible = false;
        // Dropping the view model on close stops the hidden pane from holding the previous file's
        // diff.
        DiffPaneView.DataContext = null;
    }

    private static string BuildBreadcrumb(WorktreeView? worktree, FileTreeNode node)
    {
        // Falls back from branch to folder name to "?", e.g. a worktree at /src/app with no branch
        // gives "app / x.cs (review)".
        string title = worktree?.Branch ?? Path.GetFileName(worktree?.Path) ?? "?";
        string dialog = !string.IsNullOrEmpty(node.RelativePath) ? node.RelativePath : node.Name;
        return vm_titleSuffix(title, dialog);
        static string vm_titleSuffix(string t, string d) => $"{t} / {d} (review)";
    }
}

using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The report item's exact merged text, so the user sees exactly what each item will add.
/// The only action besides closing is revealing the staged folder.
/// </summary>
public sealed partial class ReportPreviewDialogViewModel : ViewModelBase
{
    /// <summary>Plenty for a human review, well under anything that would hang the UI on a lazy file read.</summary>
    public const int MaxBytes = 65536;

    private readonly IFilesystemOpener _opener;

    public ReportPreviewDialogViewModel(string title, string text, string note, string? folder, IFilesystemOpener opener)
    {
        Title = title;
        Text = text;
        Note = note;
        Folder = folder;
        _opener = opener;
    }

    public string Title { get; }
    public string Text { get; }
    public string Note { get; }
    /// <summary>The staged folder this item's files live in — display only, never a share target.</summary>
    public string? Folder { get; }
    public bool HasFolder => Folder is not null;
    public string RevealLabel => FileManagerLabels.ShowInFileManager;
    /// <summary>
    /// How the preview says what it is — the header a reviewer sees when deciding whether to
    /// send this report. Set in code rather than read off the cleaned text, so the heading is
    /// the same wherever it appears and is impossible to hand content that removes it.
    /// </summary>
    internal const string DescriptionTitle = "Your description";

    /// <summary>
    /// The headings the description preview opens with, one for the text as typed and one
    /// for the cleaned copy.
    /// </summary>
    internal const string AsTypedHeading = "Sent exactly as typed";
    internal const string IssueTrackerHeading = "Copied into the issue tracker";

    /// <summary>What the preview says about the difference between the two headings.</summary>
    internal const string DescriptionNote =
        "The report carries your description exactly as typed. Zensavex's private issue tracker gets only the cleaned copy below, cut to 1,000 characters.";

    public Action? RequestClose { get; set; }

    public static async Task<ReportPreviewDialogViewModel> LoadAsync(StagedReport staged, ReportItem item, IFilesystemOpener opener, CancellationToken cancellationToken = default)
    {
        // The file read runs off the UI thread; the token only stops it before it starts, not
        // during the read.
        var (text, shown, total) = await Task.Run(() => Read(staged, item), cancellationToken);
        var note = "Exactly what this item adds to the report.";
        // The note gives both sizes only when truncated, e.g. "Showing the first 64 KB of 200 KB".
        if (shown < total) note += $" Showing the first {ReportSizes.Format(shown)} of {ReportSizes.Format(total)}.";
        // Reveal opens the folder holding the first file, falling back to the staging root when
        // that path has no directory part or the item has no files.
        return new(item.Title, text, note, item.Files.Count > 0 ? Path.GetDirectoryName(staged.PathOf(item.Files[0])) ?? staged.Folder : staged.Folder, opener);
    }

    /// <summary>
    /// The user's description as its own reviewable item: the text as typed, followed by the
    /// cleaned copy that goes to the issue tracker.
    /// </summary>
    public static ReportPreviewDialogViewModel ForDescription(string description, string issueSummary, IFilesystemOpener opener)
    {
        var text = new StringBuilder()
            .Append("── ").Append(AsTypedHeading).Append(" ──\n")
            .Append(description)
            .Append("\n\n── ").Append(IssueTrackerHeading).Append(" ──\n")
            .Append(issueSummary)
            .ToString();
        // A description has no staged folder of its own to show.
        return new(DescriptionTitle, text, DescriptionNote, folder: null, opener);
    }

    private static (string Text, long Shown, long Total) Read(StagedReport staged, ReportItem item)
    {
        var sb = new StringBuilder();
        long read = 0;
        long total = 0;
        foreach (var file in item.Files)
        {
            // Read through a lock-tolerant stream: another process may still hold the file open
            // for writing or deletion.
            using var stream = new FileStream(staged.PathOf(file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            total += stream.Length;
            // Per-file budget is whatever is left of MaxBytes, clamped at zero, so earlier files
            // can use it all up. Later files still add to the total and get no header.
            var budget = (int)Math.Max(0, Math.Min(stream.Length, MaxBytes - read));
            if (budget == 0) continue;
            // File headers appear only for multi-file items, with a newline between sections and
            // none before the first one.
            if (item.Files.Count > 1) sb.Append(sb.Length == 0 ? string.Empty : "\n").Append("── ").Append(file).Append(" ──\n");
            var buffer = new byte[budget];
            // Read may legally return fewer bytes than asked, so only what was actually read
            // is decoded.
            var n = stream.ReadAtLeast(buffer, budget, throwOnEndOfStream: false);
            // Decoding is non-throwing, so a multibyte character cut off at the budget edge
            // decodes to U+FFFD; trailing ones are trimmed, which would also drop genuine
            // replacement characters at a file's end.
            sb.Append(new UTF8Encoding(false, false).GetString(buffer, 0, n).TrimEnd('\uFFFD'));
            // Shown counts bytes read, not characters, so it can be compared directly with the
            // byte total.
            read += n;
        }
        return (sb.ToString(), read, total);
    }

    [RelayCommand]
    private Task ShowInFileManagerAsync()
    {
        var folder = Folder;
        // The folder is captured in a local so the lambda uses the value checked for null.
        return folder is null ? Task.CompletedTask : RunGuardedAsync(() => _opener.OpenFolderAsync(folder));
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}

using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.Services.Skills;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A read-only preview of one Markdown file: the project docs pane's reason
/// to exist.
/// <para>
/// Deliberately not a document editor: the underlying files belong to the
/// project -- CLAUDE.md and AGENTS.md steer every agent in the repo -- and
/// are edited in the program that authored them, never in Zensavex. So this
/// holds no buffer, writes nothing, and watches nothing: <see cref="OpenAsync"/>
/// renders the path, and <see cref="RefreshIfChangedAsync"/> re-renders only
/// when the file has actually changed.
/// </para>
/// </summary>
public sealed partial class MarkdownDocumentViewModel : ObservableObject
{
    /// <summary>The most a preview will read. A project doc is a few kilobytes;
    /// past this the file is not a document anyone is reading in a pane.</summary>
    internal const long MaxBytes = 2_097_152;

    /// <summary>Hand a file to the host's opener.
    /// Null on an unwired instance.</summary>
    private readonly Func<string, Task>? _openFile;

    /// <summary>Reveal a folder in the OS file manager (Explorer, Finder, ...).
    /// Null on an unwired instance.</summary>
    private readonly Func<string, Task>? _openFolder;

    /// <summary>The user's home directory, snapshotted at construction.</summary>
    private readonly string _home;

    /// <summary>Generation counter: every load and close takes a number, so a
    /// render that finishes after its file has been replaced or the pane closed
    /// is recognized and dropped instead of stamping stale content onto fresh
    /// state. Touched on the UI thread only (load starts and their continuations
    /// all post back to it).</summary>
    private int _ticket;

    /// <summary>The (length, mtime) the current <see cref="Markdown"/> was rendered
    /// from, so a refresh can tell "the file changed" from "the file was not
    /// touched" without paying for a render both ways.</summary>
    private FileStamp? _stamp;

    /// <summary>Coalesces refreshes: a second one arriving while one is in flight
    /// has nothing to add -- the next tick re-checks anyway.</summary>
    private bool _refreshInFlight;

    public MarkdownDocumentViewModel(
        Func<string, Task>? openFile = null,
        Func<string, Task>? openFolder = null,
        string? home = null)
    {
        _openFile = openFile;
        _openFolder = openFolder;
        // An empty home is allowed and simply disables ~-shortening.
        _home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>The selected file's absolute path. Null while nothing is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileName), nameof(DisplayPath))]
    [NotifyCanExecuteChangedFor(nameof(OpenExternallyCommand), nameof(RevealCommand))]
    private string? _path;

    /// <summary>Display name: the file's name, e.g. "CLAUDE.md".</summary>
    public string FileName
    {
        get
        {
            var p = Path;
            return p is null ? string.Empty : System.IO.Path.GetFileName(p);
        }
    }

    /// <summary>The path as shown under the title, ~-shortened when it sits
    /// under the user's home directory.</summary>
    public string DisplayPath
    {
        get
        {
            var p = Path;
            return p is null ? string.Empty : ShortenHome(p, _home);
        }
    }

    /// <summary>The rendered file; empty unless the last read succeeded.</summary>
    [ObservableProperty]
    private string _markdown = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(HasStatus), nameof(StatusText))]
    private MarkdownDocumentState _state;

    /// <summary>Whether to paint <see cref="Markdown"/>.</summary>
    public bool IsReady => State == MarkdownDocumentState.Ready;

    /// <summary>
    /// Empty and Ready show no status line; every other state does.
    /// </summary>
    public bool HasStatus => State is not (MarkdownDocumentState.Empty or MarkdownDocumentState.Ready);

    /// <summary>The status line for the current state; empty while none applies.</summary>
    public string StatusText => State switch
    {
        MarkdownDocumentState.Loading => "Loading…",
        MarkdownDocumentState.Missing => "This file no longer exists.",
        MarkdownDocumentState.TooLarge => $"This file is larger than {MaxBytes / (1024 * 1024)} MB, too large to show here.",
        MarkdownDocumentState.Unreadable => "This file could not be read.",
        _ => string.Empty,
    };

    /// <summary>Label for the reveal action, worded for the host OS via
    /// <see cref="FileManagerLabels"/>.</summary>
    public string ShowInFileManagerLabel => FileManagerLabels.ShowInFileManager;

    /// <summary>Show the file at <paramref name="filePath"/>. Re-showing the open
    /// file just refreshes it; anything else starts a fresh read.</summary>
    public Task OpenAsync(string filePath)
    {
        // Ordinal comparison: a path differing only in case counts as a different file and is
        // loaded fresh.
        if (string.Equals(Path, filePath, StringComparison.Ordinal))
        {
            return RefreshIfChangedAsync();
        }

        Path = filePath;
        // Clear the previous file's text at once so it never shows under the new file's name while
        // the read runs.
        Markdown = string.Empty;
        State = MarkdownDocumentState.Loading;
        // No stamp means any later refresh cannot match, so the first refresh after this always
        // renders.
        _stamp = null;
        return LoadAsync();
    }

    /// <summary>Close what is shown (the host discarded the pane): any in-flight
    /// load is invalidated and the pane returns to <see cref="MarkdownDocumentState.Empty"/>.</summary>
    public void Close()
    {
        // Bumping the ticket makes any load or refresh still awaiting a pool thread drop its
        // result.
        _ticket++;
        _stamp = null;
        Path = null;
        Markdown = string.Empty;
        State = MarkdownDocumentState.Empty;
    }

    /// <summary>Re-render the file only when its (length, mtime) stamp moved off
    /// the one the loaded <see cref="Markdown"/> was rendered from. The stat runs
    /// off the UI thread: over a cloud or remote mount it can stall for seconds,
    /// so <see cref="_refreshInFlight"/> coalesces calls while a check is running.</summary>
    public async Task RefreshIfChangedAsync()
    {
        var filePath = Path;
        if (filePath is null || _refreshInFlight)
        {
            return;
        }
        // Cleared in finally so a thrown LoadAsync does not block every later refresh.
        _refreshInFlight = true;
        try
        {
            var ticket = _ticket;
            // The stat can stall on remote mounts, so it runs on a pool thread; the ticket is
            // captured first to detect a close meanwhile.
            var stamp = await Task.Run(() => FileStamp.Of(filePath));
            // Both checks are needed: the ticket catches a close or a load that began during the
            // stat, and the path comparison catches a new selection, which changes Path before its
            // own load bumps the ticket.
            if (ticket != _ticket || !string.Equals(Path, filePath, StringComparison.Ordinal))
            {
                return;
            }
            // A matching stamp only skips the render once a load has finished; while the state is
            // still Loading the earlier read may have been dropped by a ticket change, so it must
            // run again.
            if (stamp == _stamp && State != MarkdownDocumentState.Loading)
            {
                return;
            }
            await LoadAsync();
        }
        finally
        {
            _refreshInFlight = false;
        }
    }

    /// <summary>Read the current <see cref="Path"/> off the UI thread and show the
    /// result -- unless the selection changed or the pane closed while it ran.</summary>
    private async Task LoadAsync()
    {
        var filePath = Path;
        if (filePath is null)
        {
            return;
        }
        // Pre-increment so this load owns a number no earlier load or close holds; any later
        // OpenAsync, refresh load or Close bumps it and this result is discarded.
        var ticket = ++_ticket;
        var result = await Task.Run(() => Read(filePath));
        if (ticket != _ticket)
        {
            return;
        }
        // Stamp, text and state are applied together so a later refresh compares against the stamp
        // this text was actually rendered from.
        _stamp = result.Stamp;
        Markdown = result.Markdown;
        State = result.State;
    }

    [RelayCommand(CanExecute = nameof(HasPath))]
    private async Task OpenExternallyAsync()
    {
        var p = Path;
        if (p is null || _openFile is null) { return; }
        // Failures of the host opener are swallowed: a failed launch leaves the pane unchanged.
        try { await _openFile(p); } catch { }
    }

    [RelayCommand(CanExecute = nameof(HasPath))]
    private async Task RevealAsync()
    {
        var p = Path;
        if (p is null || _openFolder is null) { return; }
        var dir = System.IO.Path.GetDirectoryName(p);
        // A root path or bare file name has no parent directory, so there is nothing to reveal.
        if (string.IsNullOrEmpty(dir)) { return; }
        try { await _openFolder(dir); } catch { }
    }

    private bool HasPath() => Path is not null;

    /// <summary>What one off-thread read produced: the state, the text to show,
    /// and the file stamp the text was read at (<c>null</c> when there is no
    /// file to stamp).</summary>
    internal readonly record struct ReadResult(
        MarkdownDocumentState State, string Markdown, FileStamp? Stamp);

    /// <summary>A file's identity for change detection: a changed length or
    /// last-write time is a changed file.</summary>
    internal readonly record struct FileStamp(long Length, DateTime LastWriteUtc)
    {
        /// <summary>The stamp of the file at <paramref name="filePath"/>, or
        /// <c>null</c> when the file does not exist or the stat itself fails.</summary>
        public static FileStamp? Of(string filePath)
        {
            try
            {
                var info = new FileInfo(filePath);
                // A missing file gives null, which differs from any real stamp, so a file that
                // reappears is re-rendered.
                return info.Exists ? new FileStamp(info.Length, info.LastWriteTimeUtc) : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Read the file at <paramref name="filePath"/> and turn it into something
    /// to show. Runs on a pool thread (the UI thread never touches the
    /// filesystem). A read that fails with an I/O, access or security error
    /// yields a terminal state rather than an exception, because a pane preview
    /// has no caller to catch one.
    /// </summary>
    internal static ReadResult Read(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
            {
                return new ReadResult(MarkdownDocumentState.Missing, string.Empty, null);
            }
            // Judged on the size the file has now, before reading -- and stamped
            // with that same size and time.
            var stamp = new FileStamp(info.Length, info.LastWriteTimeUtc);
            if (info.Length > MaxBytes)
            {
                return new ReadResult(MarkdownDocumentState.TooLarge, string.Empty, stamp);
            }

            // Read at most MaxBytes + 1 bytes. Do not judge a file by
            // info.Length alone: /proc, /sys and similar files report 0 bytes
            // even when they expose content. The bounded read also means a
            // file growing past the pre-check is cut off instead of read
            // without bound.
            const int Cap = unchecked((int)MaxBytes);
            // One byte past the cap tells "exactly MaxBytes" from "more than MaxBytes": e.g. a
            // 2,097,152-byte file fills 2,097,152 slots and stays Ready, while a 2,097,153-byte
            // file fills all 2,097,153 and is refused.
            var buffer = new byte[Cap + 1];
            var count = 0;
            using (var stream = new FileStream(filePath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite | FileShare.Delete,
                Options = FileOptions.SequentialScan,
            }))
            {
                // Read may return fewer bytes than asked, so loop until the buffer is full or the
                // stream reports end (0); a single Read could cut a document short.
                while (count < buffer.Length)
                {
                    var n = stream.Read(buffer, count, buffer.Length - count);
                    if (n <= 0)
                    {
                        break;
                    }
                    count += n;
                }
            }
            // Reached when the file grew after the size check or reported a size below its
            // content; the stamp still records the pre-read size and time.
            if (count > MaxBytes)
            {
                return new ReadResult(MarkdownDocumentState.TooLarge, string.Empty, stamp);
            }

            var data = buffer.AsSpan(0, count);
            // Strip a UTF-8 BOM (some editors write one): left in the string it
            // renders as a stray invisible-but-present leading character.
            if (data.StartsWith("\uFEFF"u8))
            {
                // The UTF-8 BOM is three bytes (EF BB BF), so slicing three drops exactly it.
                data = data[3..];
            }
            return new ReadResult(MarkdownDocumentState.Ready, Prepare(Encoding.UTF8.GetString(data)), stamp);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The file can vanish between the existence check and the open; that race reports
            // Missing rather than Unreadable.
            return new ReadResult(MarkdownDocumentState.Missing, string.Empty, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Stamped where possible so an unreadable file is retried only after it changes,
            // instead of re-read on every refresh tick.
            return new ReadResult(MarkdownDocumentState.Unreadable, string.Empty, FileStamp.Of(filePath));
        }
    }

    /// <summary>
    /// Prepare loaded Markdown, returning the text the viewer shows.
    /// <see cref="SkillFrontmatter.Split"/> first strips a leading YAML
    /// frontmatter block -- without it a skill file's metadata shows up as raw
    /// text above the rendered body -- and the body then goes through
    /// <c>InboxPanelViewModel.StripImages</c>.
    /// </summary>
    internal static string Prepare(string text) =>
        InboxPanelViewModel.StripImages(SkillFrontmatter.Split(text).Body, false);

    /// <summary>
    /// Shorten an absolute path for display: the home prefix followed by a
    /// separator becomes <c>~</c> plus the remainder. Otherwise the path
    /// is returned unchanged. Case sensitivity follows the host OS: the
    /// prefix match ignores case on Windows and is exact elsewhere.
    /// </summary>
    internal static string ShortenHome(string filePath, string home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return filePath;
        }
        // Strip a trailing separator from home so we can compare path-by-path
        // without ever producing the awkward "~/" double-slash result.
        var trimmedHome = home.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        // A home made only of separators, such as "/", would turn every path into "~..."; it is
        // left unshortened.
        if (trimmedHome.Length == 0)
        {
            return filePath;
        }
        StringComparison cmp = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The separator check keeps "/home/al" from matching "/home/alice/x"; with home
        // "/home/al", "/home/al/x" becomes "~/x".
        if (filePath.Length > trimmedHome.Length
            && filePath.StartsWith(trimmedHome, cmp)
            && (filePath[trimmedHome.Length] == System.IO.Path.DirectorySeparatorChar
                || filePath[trimmedHome.Length] == System.IO.Path.AltDirectorySeparatorChar))
        {
            return "~" + filePath[trimmedHome.Length..];
        }
        return filePath;
    }
}

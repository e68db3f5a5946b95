/*
 * Loads and shows one loose change from a folder session for the review pane. LoadAsync and
 * ReloadAsync both run LoadCoreAsync, which opens a DI scope and asks IFolderSessionReviewService
 * for the recorded diff. It then turns the diff's kind into a parsed text document, an image
 * document with a card, a fact card, or a message. The Shows* properties read those results to
 * decide which view is visible. A load counter lets only the newest load publish its results, and
 * a view key skips refetching when the same change is shown again. ExpandDiffGapAsync widens
 * context around text hunks, fetching the new blob the first time it needs it.
 */
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One loose change as a reader sees it: the changed lines for a text file (the shared diff renderer),
/// or a plain-English card for a binary file, a link, a folder message, or a content change Zensavex cannot
/// translate. Comparisons are recorded blobs; nothing re-reads the folder.
/// </summary>
public sealed partial class LooseFileDiffViewModel : ViewModelBase
{
    /// <summary>
    /// Byte cap passed to every ReadLooseBlobAsync call here, for image previews and for gap
    /// expansion alike.
    /// </summary>
    internal const long MaxBlobBytes = 20_000_000;

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Every review-service call is made against this one session.
    /// </summary>
    private readonly Guid _sessionId;

    /// <summary>The load in flight; tests await it.</summary>
    internal Task LastLoad { get; private set; } = Task.CompletedTask;

    /// <summary>Newest load wins; an older reader's result never overwrites a later selection.</summary>
    private long _loadSequence;
    /// <summary>
    /// Kept so ReloadAsync can repeat the last load, including a null row that clears the pane.
    /// </summary>
    private LooseFileRowViewModel? _row;
    /// <summary>
    /// Tuple of the row key and change whose results are on screen; cleared on a null row or a
    /// failed load, so the next load always fetches again.
    /// </summary>
    private object? _viewKey;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveDiffDocument), nameof(ShowsTextDiff),
        nameof(ShowsImage), nameof(ShowsCardAlone), nameof(ShowsCardBesideImage))]
    public partial DiffDocument? FileDiffDocument { get; set; }

    [ObservableProperty] public partial bool IsSideBySide { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsTextDiff), nameof(ShowsImage),
        nameof(ShowsCardAlone), nameof(ShowsCardBesideImage), nameof(ShowsMessage))]
    public partial bool IsLoadingDiff { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsCardAlone), nameof(ShowsCardBesideImage))]
    public partial LooseFileCard? Card { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsMessage))]
    public partial string? Message { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial string? Header { get; set; }

    [ObservableProperty] public partial string? KindText { get; set; }

    /// <summary>
    /// The scope is disposed as soon as the highlighter is resolved; GetService returns null rather
    /// than throwing when the type is not registered.
    /// </summary>
    public LooseFileDiffViewModel(IServiceScopeFactory scopeFactory, Guid sessionId)
    {
        _scopeFactory = scopeFactory;
        _sessionId = sessionId;

        using var scope = scopeFactory.CreateScope();
        DiffHighlighter = scope.ServiceProvider.GetService<DiffSyntaxHighlighter>();
    }

    /// <summary>Resolved once at construction; null when no highlighter is registered.</summary>
    public DiffSyntaxHighlighter? DiffHighlighter { get; }

    public DiffDocument? EffectiveDiffDocument => FileDiffDocument;

    public bool HasSelection => Header != null;

    /// <summary>
    /// A null document fails the property pattern, so no text view is shown while nothing is
    /// loaded.
    /// </summary>
    public bool ShowsTextDiff => !IsLoadingDiff && FileDiffDocument is { IsBinary: false, IsImage: false };

    public bool ShowsImage => !IsLoadingDiff && FileDiffDocument is { IsImage: true };

    /// <summary>
    /// The `is not { IsImage: true }` pattern also matches a null document, so a card with no
    /// document still shows on its own.
    /// </summary>
    public bool ShowsCardAlone => !IsLoadingDiff && Card != null && FileDiffDocument is not { IsImage: true };

    /// <summary>A .png the store called binary is shown beside a card naming what Zensavex could not compare.</summary>
    public bool ShowsCardBesideImage => !IsLoadingDiff && Card != null && FileDiffDocument is { IsImage: true };

    public bool ShowsMessage => !IsLoadingDiff && Message != null;

    public Task LoadAsync(LooseFileRowViewModel? row)
    {
        // LastLoad is set before returning, so tests always await the most recent load, not an
        // earlier one.
        return LastLoad = LoadCoreAsync(row, force: false);
    }

    public Task ReloadAsync()
    {
        return LastLoad = LoadCoreAsync(_row, force: true);
    }

    private async Task LoadCoreAsync(LooseFileRowViewModel? row, bool force)
    {
        // The sequence is taken before any await; every later check compares against it, and
        // bumping it here also abandons any load still in flight.
        var sequence = ++_loadSequence;
        _row = row;
        if (row == null)
        {
            _viewKey = null;
            Header = null;
            KindText = null;
            FileDiffDocument = null;
            Card = null;
            Message = null;
            IsLoadingDiff = false;
            return;
        }

        var key = (row.Key, row.Change);
        // The cache is used only if the same key was loaded and produced a document, card or
        // message; ReloadAsync passes force to bypass it. Reselecting A after viewing B fetches
        // again, because _viewKey now holds B's key.
        if (!force && Equals(key, _viewKey) && (FileDiffDocument != null || Card != null || Message != null))
        {
            Header = row.DisplayPath;
            KindText = row.KindText;
            IsLoadingDiff = false;
            return;
        }

        Header = row.DisplayPath;
        KindText = row.KindText;
        IsLoadingDiff = true;
        try
        {
            // The scope stays open across every await in this block, including the image blob
            // reads below.
            using var scope = _scopeFactory.CreateScope();
            var reviews = scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>();
            var diff = await reviews.GetLooseFileDiffAsync(_sessionId, row.Key);
            // A newer load started during the await; publishing here would overwrite that later
            // selection.
            if (sequence != _loadSequence) return;

            DiffDocument? document = null;
            LooseFileCard? card = null;
            string? message = null;
            // A kind not handled below leaves document, card and message all null, so only the
            // header shows.
            switch (diff.Kind)
            {
                case LooseFileDiffKind.Text:
                {
                    // If there is no new blob id, or TryCreate returns null, the plain parsed
                    // document is kept and gaps cannot be expanded.
                    document = DiffParser.Parse(row.RelativePath, diff.Patch);
                    var source = string.IsNullOrEmpty(diff.NewBlobId)
                        ? null
                        : new DiffContentSource(diff.NewBlobId, row.RelativePath, WhitespaceMode.None);
                    var expansion = DiffExpansionContext.TryCreate(document, source);
                    document = expansion?.BuildDocument() ?? document;
                    break;
                }
                case LooseFileDiffKind.Binary:
                case LooseFileDiffKind.TooLarge:
                    // Binary and too-large changes share a card; for image paths both sides are
                    // also read, and a side that is missing or fails to read becomes null.
                    card = BinaryCard(diff);
                    if (DiffDocument.HasImageExtension(row.RelativePath))
                    {
                        var before = await ReadBlobOrNullAsync(reviews, diff.OldBlobId);
                        var after = await ReadBlobOrNullAsync(reviews, diff.NewBlobId);
                        // Two more awaits have passed, so staleness is checked again before
                        // anything is built.
                        if (sequence != _loadSequence) return;
                        // The hunks and row maps the parser gives for no patch fill the image
                        // document, which is marked binary and carries both images.
                        var parsed = DiffParser.Parse(row.RelativePath, null);
                        document = new DiffDocument(row.RelativePath, true, parsed.Hunks, string.Empty, string.Empty,
                            string.Empty, parsed.UnifiedRowToLine, parsed.LeftRowToLine, parsed.RightRowToLine)
                        {
                            IsImage = true,
                            BeforeImage = before,
                            AfterImage = after,
                        };
                    }
                    break;
                case LooseFileDiffKind.Link:
                    card = new(
                        "Link",
                        "Zensavex shows a link's target as stored and never follows it.",
                        Side("When the session started", diff.OldType, diff.OldSize, diff.OldSha256, diff.OldLinkTarget),
                        Side("In the session", diff.NewType, diff.NewSize, diff.NewSha256, diff.NewLinkTarget));
                    break;
                case LooseFileDiffKind.Structure:
                    // The title names the type change through TypeText, for example "File →
                    // Folder".
                    card = new(
                        $"{TypeText(diff.OldType)} → {TypeText(diff.NewType)}",
                        null,
                        Side("When the session started", diff.OldType, diff.OldSize, diff.OldSha256, diff.OldLinkTarget),
                        Side("In the session", diff.NewType, diff.NewSize, diff.NewSha256, diff.NewLinkTarget));
                    break;
                case LooseFileDiffKind.Unsupported:
                    // The service's own message is used when present; the fixed text is a
                    // fallback.
                    message = diff.Message ?? "This change can't be brought back to your folder.";
                    break;
                case LooseFileDiffKind.NoLongerChanged:
                    message = "This file is no longer changed in the session.";
                    break;
            }

            // Results are published only after every await and stale check, and only once they are
            // complete; setting _viewKey lets a reselection of this change reuse them.
            _viewKey = key;
            FileDiffDocument = document;
            Card = card;
            Message = message;
        }
        catch (Exception exception)
        {
            // A failure from a superseded load is dropped silently; otherwise the exception text
            // is shown and the cache key is cleared.
            if (sequence != _loadSequence) return;
            _viewKey = null;
            FileDiffDocument = null;
            Card = null;
            Message = "Couldn't show this change: " + exception.Message;
        }
        finally
        {
            // Only the current load clears the spinner, so an older load that finishes late cannot
            // hide the spinner of a newer one.
            if (sequence == _loadSequence) IsLoadingDiff = false;
        }
    }

    /// <summary>
    /// An empty id means that side has no blob; any read failure also yields null, so one
    /// unreadable side still lets the other image show.
    /// </summary>
    private async Task<byte[]?> ReadBlobOrNullAsync(IFolderSessionReviewService reviews, string? blobId)
    {
        if (string.IsNullOrEmpty(blobId)) return null;
        try
        {
            return await reviews.ReadLooseBlobAsync(_sessionId, blobId, MaxBlobBytes);
        }
        catch
        {
            return null;
        }
    }

    [RelayCommand]
    private async Task ExpandDiffGapAsync(DiffExpandRequest? request)
    {
        var document = FileDiffDocument;
        var expansion = document?.Expansion;
        // IsBusy stops overlapping expansions of the same document while content is being fetched.
        if (request == null || document == null || expansion == null || expansion.IsBusy) return;

        expansion.IsBusy = true;
        try
        {
            // Content is fetched lazily on the first expansion; SetContent is called even with
            // null bytes after a failed read.
            if (expansion.NeedsContent)
            {
                byte[]? bytes = null;
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var reviews = scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>();
                    bytes = await reviews.ReadLooseBlobAsync(_sessionId, expansion.Source.Rev, MaxBlobBytes);
                }
                catch
                {
                    // The file's gone or its text can't be read: the hunks stay exactly as they were.
                }
                expansion.SetContent(bytes);
            }

            expansion.Expand(request.GapIndex, request.Direction);
            // If a new load replaced the document during the fetch, the rebuilt document belongs
            // to the old change and is discarded.
            if (ReferenceEquals(FileDiffDocument, document)) FileDiffDocument = expansion.BuildDocument();
        }
        finally
        {
            expansion.IsBusy = false;
        }
    }

    /// <summary>
    /// The title and note depend on whether the kind is TooLarge; link targets are always null for
    /// these cards.
    /// </summary>
    private static LooseFileCard BinaryCard(LooseFileDiff diff) => new(
        diff.Kind == LooseFileDiffKind.TooLarge ? "Too large to show" : "Binary file",
        diff.Kind == LooseFileDiffKind.TooLarge
            ? "This file is over the size Zensavex shows as text."
            : null,
        Side("When the session started", diff.OldType, diff.OldSize, diff.OldSha256, null),
        Side("In the session", diff.NewType, diff.NewSize, diff.NewSha256, null));

    /// <summary>
    /// The size is formatted by FolderScanViewModel.FormatBytes only when present; otherwise the
    /// size fact is null.
    /// </summary>
    private static LooseFileSideFacts Side(string label, FolderObjectType type, long? size, string? sha256, string? linkTarget)
        => new(label, TypeText(type), size is { } n ? FolderScanViewModel.FormatBytes(n) : null, sha256, linkTarget);

    /// <summary>
    /// Any enum value not listed maps to "Other".
    /// </summary>
    internal static string TypeText(FolderObjectType type) => type switch
    {
        FolderObjectType.None => "Nothing",
        FolderObjectType.File => "File",
        FolderObjectType.ExecutableFile => "Executable file",
        FolderObjectType.Symlink => "Link",
        FolderObjectType.Directory => "Folder",
        FolderObjectType.Submodule => "Submodule",
        FolderObjectType.Junction => "Junction",
        _ => "Other",
    };
}

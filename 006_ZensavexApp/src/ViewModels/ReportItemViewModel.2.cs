using System;
using System.Threading.Tasks;
using Zensavex.Application.Services.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of the report — what it is, how big it is, whether it goes, and whether it asks
/// to be flagged.
/// </summary>
public sealed partial class ReportItemViewModel : ObservableObject
{
    /// <summary>Why a failed item isn't included — one line, no internals.</summary>
    internal const string FailedNotice = "Not included: couldn't be cleaned safely.";

    /// <summary>
    /// An entry Zensavex couldn't clean with confidence. It starts unticked, so the user previews it
    /// before deciding to include it.
    /// </summary>
    internal const string UncertainNotice = "Zensavex couldn't confidently clean some lines — preview before including.";

    /// <summary>Why an item doesn't go — the user removed its files after building the report.</summary>
    internal const string FilesMissingNotice = "Not included: its files are gone.";

    private readonly Func<ReportItemViewModel, Task>? _preview;

    /// <summary>
    /// userChoice is a remembered tick state; it only matters for an item that is neither failed,
    /// always included nor uncertain, and when it is null the item's own default applies.
    /// </summary>
    public ReportItemViewModel(ReportItem item, bool? userChoice = null, Func<ReportItemViewModel, Task>? preview = null)
    {
        Item = item;
        _preview = preview;

        // A failed item never goes; AlwaysIncluded outranks an uncertain state and any
        // remembered choice.
        IsIncluded = item.State == ReportItemState.Failed
            ? false
            : item.AlwaysIncluded
                ? true
                : item.State == ReportItemState.Uncertain
                    ? false
                    : userChoice ?? item.IncludedByDefault;
    }

    public ReportItem Item { get; }
    public string Id => Item.Id;
    public string Title => Item.Title;

    /// <summary>": detail" when there is one — the shape the list renders.</summary>
    public string DetailSuffix => string.IsNullOrWhiteSpace(Item.Detail) ? string.Empty : ": " + Item.Detail;
    public string SizeText => ReportSizes.Format(Item.Bytes);

    /// <summary>
    /// What the report says about this item — a failure is never headlined with stats, which
    /// could imply counts were trustworthy when nothing was cleaned through.
    /// </summary>
    public string? StatsSummary => IsFailed ? null : Item.StatsSummary;
    public bool HasStats => !string.IsNullOrWhiteSpace(StatsSummary);
    public bool IsAlwaysIncluded => Item.AlwaysIncluded;

    /// <summary>
    /// A failed item, one excluded after its task succeeded, or one whose files were removed after
    /// the build. It outranks "uncertain" on purpose: an item that wasn't cleaned at all shouldn't
    /// be described as having uncertain lines.
    /// </summary>
    public bool IsFailed => Item.State == ReportItemState.Failed || ExcludedByCanary || FilesMissing;

    public bool IsUncertain => !IsFailed && Item.State == ReportItemState.Uncertain;
    public bool CanToggle => !IsAlwaysIncluded && !IsFailed;
    /// <summary>
    /// Files going missing gets its own wording only when it is the sole reason for failing; a
    /// canary exclusion or a failed task takes the general failure notice instead.
    /// </summary>
    public string? Notice => IsFailed && FilesMissing && !ExcludedByCanary && Item.State != ReportItemState.Failed
        ? FilesMissingNotice
        : IsFailed
            ? FailedNotice
            : IsUncertain
                ? UncertainNotice
                : null;

    public bool HasNotice => Notice is not null;
    /// <summary>
    /// Preview needs at least one file and a preview callback; an item built without a callback can
    /// never be previewed.
    /// </summary>
    public bool CanPreview => !IsFailed && Item.Files.Count > 0 && _preview is not null;

    /// <summary>Whether this item goes in the report — what the preview and the save actually use.</summary>
    public bool IsEffectivelyIncluded => IsIncluded && !IsFailed;

    /// <summary>
    /// Each flag feeds IsFailed, and through it every derived property listed here, so the bound
    /// view refreshes them all when it flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUncertain), nameof(CanToggle),
        nameof(Notice), nameof(HasNotice), nameof(CanPreview), nameof(StatsSummary), nameof(HasStats))]
    private bool excludedByCanary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUncertain), nameof(CanToggle),
        nameof(Notice), nameof(HasNotice), nameof(CanPreview), nameof(StatsSummary), nameof(HasStats))]
    private bool filesMissing;

    /// <summary>
    /// Changing this alone raises no notification for IsEffectivelyIncluded, which reads it.
    /// </summary>
    [ObservableProperty]
    private bool isIncluded;

    /// <summary>Opens this item's merged text — exactly what it will add to the report.</summary>
    [RelayCommand]
    private Task PreviewAsync() => CanPreview ? _preview!(this) : Task.CompletedTask;

    /// <summary>
    /// The privacy check failed on this item after its task succeeded, so the screen must
    /// stop including it — the checkbox, the total and the notice all have to agree on that.
    /// </summary>
    internal void MarkExcludedByCanary()
    {
        // The flag is set before the tick is cleared, so by the time IsIncluded changes, CanToggle
        // is already false and the row cannot be re-ticked.
        ExcludedByCanary = true;
        IsIncluded = false;
    }

    /// <summary>
    /// The user removed this item's files after the report was built, so the bundle can no
    /// longer carry what this row describes — the screen must stop including it rather than
    /// keep promising material that isn't there.
    /// </summary>
    internal void MarkFilesMissing()
    {
        FilesMissing = true;
        IsIncluded = false;
    }
}

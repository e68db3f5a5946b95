namespace Zensavex.App.ViewModels;

using Zensavex.Application.Services.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// One candidate in the report sheet. Failed candidates can never be switched on,
/// uncertain ones start off; everything else takes the user's choice or its default.
/// </summary>
public sealed partial class ReportItemViewModel : ObservableObject
{
    /// <summary>The report as a whole failed to clean — nothing inside it may be sent.</summary>
    internal const string FailedNotice = "Not included: couldn't be cleaned safely.";

    /// <summary>Some lines could not be cleaned confidently and were scrubbed whole.</summary>
    internal const string UncertainNotice = "Zensavex couldn't confidently clean some lines — preview before including.";

    /// <summary>A disclosed file was deleted between assembly and preparing to send.</summary>
    internal const string FilesMissingNotice = "Not included: its files are gone.";

    public ReportItemViewModel(ReportItem item, bool? userChoice = null, Func<ReportItemViewModel, Task>? preview = null)
    {
        this.Item = item;
        this._preview = preview;
        // Precedence: Failed is off even when AlwaysIncluded, then AlwaysIncluded is on, then
        // Uncertain is off regardless of userChoice. Only after that does userChoice apply,
        // falling back to IncludedByDefault.
        this.IsIncluded = item.State == ReportItemState.Failed ? false : item.AlwaysIncluded ? true : item.State == ReportItemState.Uncertain ? false : userChoice ?? item.IncludedByDefault;
    }

    /// <summary>
    /// When it is null, CanPreview is false and the preview command does nothing.
    /// </summary>
    private readonly Func<ReportItemViewModel, Task>? _preview;

    /// <summary>Hand this item to the preview callback, for reading before sending.</summary>
    [RelayCommand]
    private Task PreviewAsync()
        => this.CanPreview && this._preview is not null ? this._preview(this) : Task.CompletedTask;

    /// <summary>The underlying report item.</summary>
    public ReportItem Item { get; }

    public string Id => this.Item.Id;
    public string Title => this.Item.Title;

    /// <summary>": detail" when there is one, otherwise "" — one concatenation, not two binding errors.</summary>
    public string DetailSuffix => string.IsNullOrWhiteSpace(this.Item.Detail) ? string.Empty : ": " + this.Item.Detail;

    public string SizeText => ReportSizes.Format(this.Item.Bytes);

    /// <summary>
    /// IsFailed depends on this flag, so every property derived from IsFailed must be listed here.
    /// Keep this list identical to the one on FilesMissing.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUncertain), nameof(CanToggle), nameof(Notice), nameof(HasNotice), nameof(CanPreview), nameof(StatsSummary), nameof(HasStats))]
    public partial bool ExcludedByCanary { get; set; }

    [ObservableProperty]
    public partial bool IsIncluded { get; set; }

    // A failed item carries a Notice INSTEAD OF its counts, so they are
    // not repeated beside it.
    public string? StatsSummary => this.IsFailed ? null : this.Item.StatsSummary;
    /// <summary>
    /// A failed item has no StatsSummary, so HasStats is false for it.
    /// </summary>
    public bool HasStats => !string.IsNullOrWhiteSpace(this.StatsSummary);

    /// <summary>Whether the item is always sent and cannot be switched off.</summary>
    public bool IsAlwaysIncluded => this.Item.AlwaysIncluded;
    /// <summary>
    /// Any one of the three causes makes the item failed, and a failed item is never effectively
    /// included.
    /// </summary>
    public bool IsFailed => this.Item.State == ReportItemState.Failed || this.ExcludedByCanary || this.FilesMissing;
    public bool IsUncertain => !this.IsFailed && this.Item.State == ReportItemState.Uncertain;
    public bool CanToggle => !this.IsAlwaysIncluded && !this.IsFailed;
    /// <summary>
    /// The missing-files text appears only when that is the sole cause. A canary exclusion or a
    /// Failed state takes precedence with FailedNotice.
    /// </summary>
    public string? Notice
        => this.IsFailed
            ? (this.FilesMissing && !this.ExcludedByCanary && this.Item.State != ReportItemState.Failed ? FilesMissingNotice : FailedNotice)
            : this.IsUncertain ? UncertainNotice : null;
    public bool HasNotice => this.Notice is not null;

    /// <summary>Opening a disclosed file, for reading before sending it. Failed items hold nothing to read.</summary>
    public bool CanPreview => !this.IsFailed && this.Item.Files.Count > 0 && this._preview is not null;

    /// <summary>
    /// This list must match the one on ExcludedByCanary, since both feed IsFailed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUncertain), nameof(CanToggle), nameof(Notice), nameof(HasNotice), nameof(CanPreview), nameof(StatsSummary), nameof(HasStats))]
    public partial bool FilesMissing { get; set; }

    /// <summary>Marks this item failed because the canary check excluded it, and switches it off.</summary>
    internal void MarkExcludedByCanary()
    {
        this.ExcludedByCanary = true;
        // CanToggle becomes false at this point, so the checkbox is also forced off and stays
        // locked there.
        this.IsIncluded = false;
    }

    /// <summary>Marks the item as not being sent: a disclosed file no longer exists, so its content cannot be read.</summary>
    internal void MarkFilesMissing()
    {
        this.FilesMissing = true;
        // Like the canary path, it unchecks the item as it locks the toggle.
        this.IsIncluded = false;
    }

    /// <summary>Whether this item's content would actually be sent.</summary>
    public bool IsEffectivelyIncluded => this.IsIncluded && !this.IsFailed;
}

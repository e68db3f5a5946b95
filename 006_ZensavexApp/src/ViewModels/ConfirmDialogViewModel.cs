using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using System.Collections.ObjectModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the confirmation dialog: a heading with an optional message and item list,
/// an optional identity block (<see cref="IdentityText"/>, <see cref="IdentityMono"/>,
/// <see cref="IdentityIcon"/>), an optional <see cref="Detail"/> body, a <see cref="Facts"/>
/// row that an optional <see cref="Loader"/> can fill, and an optional checkbox that can gate
/// the confirm button.
/// </summary>
public partial class ConfirmDialogViewModel : ViewModelBase
{
    public string WindowTitle { get; init; } = string.Empty;
    public string Heading { get; init; } = string.Empty;
    public ObservableCollection<ConfirmFact> Facts { get; } = new();
    /// <summary>The listed items; a loader may replace them once the dialog is open.</summary>
    public IReadOnlyList<string> Items
    {
        get => _items;
        set
        {
            if (SetProperty(ref _items, value)) OnPropertyChanged(nameof(HasItems));
        }
    }
    private IReadOnlyList<string> _items = Array.Empty<string>();

    /// <summary>Other ways out besides confirm and cancel; picking one confirms with its id in <see cref="ChosenId"/>.</summary>
    public IReadOnlyList<ConfirmChoice> Choices { get; init; } = Array.Empty<ConfirmChoice>();

    /// <summary>The id of the choice picked, or null when the dialog was confirmed or cancelled plainly.</summary>
    public string? ChosenId { get; private set; }

    public bool HasChoices => Choices.Count > 0;
    public string ConfirmLabel { get; init; } = "OK";
    public string CancelLabel { get; init; } = "Cancel";
    public bool ConfirmOnEnter { get; init; } = true;

    public ConfirmDialogViewModel()
    {
        Facts.CollectionChanged += OnFactsChanged;
    }

    /// <summary>
    /// Secondary reason or detail, shown under the heading.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>The identity's name, rendered large, above the mono identity string.</summary>
    public string? IdentityText { get; init; }

    /// <summary>
    /// The identity's real string (slug, description), rendered in monospace under
    /// <see cref="IdentityText"/>.
    /// </summary>
    public string? IdentityMono { get; init; }

    /// <summary>Optional custom icon geometry.</summary>
    public Geometry? IdentityIcon { get; init; }

    /// <summary>
    /// Built-in Lucide icon kind, an alternative to the custom <see cref="IdentityIcon"/> geometry.
    /// </summary>
    public LucideIconKind? IdentityGlyph { get; init; }

    /// <summary>
    /// Whether the identity icon sits in a cloud badge instead of a rounded-square badge.
    /// </summary>
    public bool IdentityIsCloud { get; init; }

    /// <summary>Optional selectable body text, for a long or multiline consequence.</summary>
    public string? Detail { get; init; }

    public string? DetailCaption { get; init; }

    /// <summary>
    /// Label of the checkbox row. When <see cref="CheckboxRequired"/> is set, the action button
    /// stays disabled until the checkbox is ticked.
    /// </summary>
    public string? CheckboxLabel { get; init; }

    public string? CheckboxHelp { get; init; }

    /// <summary>Whether the checkbox must be ticked before the dialog can be confirmed.</summary>
    public bool CheckboxRequired { get; init; }
    public string? FooterNote { get; init; }

    /// <summary>
    /// The action button's label while <see cref="IsChecked"/> is set.
    /// Falls back to <see cref="ConfirmLabel"/>.
    /// </summary>
    public string? CheckedConfirmLabel { get; init; }

    public bool IsDestructive { get; init; }
    public bool? CheckedIsDestructive { get; init; }

    public string? LoadingText { get; init; }

    /// <summary>
    /// Set only through the Loader init accessor, so a dialog built without a loader never shows
    /// the loading state and can confirm at once.
    /// </summary>
    private readonly Func<ConfirmDialogViewModel, CancellationToken, Task>? _loader;
    private bool _loadStarted;

    public Func<ConfirmDialogViewModel, CancellationToken, Task>? Loader
    {
        get => _loader;
        init {
            _loader = value;
            // Starts loading as soon as a loader is assigned, so Confirm stays disabled before
            // StartLoadAsync has even run.
            IsLoading = value is not null;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveConfirmLabel), nameof(EffectiveIsDestructive),
        nameof(IsConfirmDefault), nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool isChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool isLoading;

    /// <summary>Set by the view to close itself with the dialog's result.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Runs the loader at most once; later calls return without awaiting, even if the first load is
    /// still in progress.
    /// </summary>
    internal async Task StartLoadAsync(CancellationToken cancellationToken)
    {
        if (_loader is null || _loadStarted)
            return;

        _loadStarted = true;
        IsLoading = true;
        try {
            // ConfigureAwait(true) resumes on the calling context, so the finally block and any
            // property changes the loader makes still raise notifications there.
            await _loader(this, cancellationToken).ConfigureAwait(true);
        } catch (Exception) {
            // The loader reports its own failures; the dialog stays usable.
        } finally {
            // Cleared whether the loader finished, threw or was cancelled, which re-enables
            // Confirm unless the checkbox still gates it.
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    [RelayCommand]
    private void Choose(ConfirmChoice choice)
    {
        ChosenId = choice.Id;
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// HasFacts is computed from Facts.Count, so every add, remove or clear has to raise its change
    /// notice by hand.
    /// </summary>
    private void OnFactsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasFacts));

    public string EffectiveConfirmLabel =>
        IsChecked && CheckedConfirmLabel is not null ? CheckedConfirmLabel : ConfirmLabel;

    /// <summary>
    /// An unset CheckedIsDestructive leaves IsDestructive in force while checked; an explicit false
    /// lets ticking the box drop destructive styling.
    /// </summary>
    public bool EffectiveIsDestructive =>
        IsChecked && CheckedIsDestructive is {} d ? d : IsDestructive;

    /// <summary>
    /// A destructive action is never the Enter default, so pressing Enter cannot confirm it by
    /// accident.
    /// </summary>
    public bool IsConfirmDefault => ConfirmOnEnter && !EffectiveIsDestructive;

    /// <summary>
    /// Both gates hold together: a required but unticked checkbox keeps Confirm disabled even after
    /// loading ends.
    /// </summary>
    public bool CanConfirm => !IsLoading && (!CheckboxRequired || IsChecked);
    public bool HasIdentity => !string.IsNullOrEmpty(IdentityText) || !string.IsNullOrEmpty(IdentityMono);
    public bool HasIdentityIcon => IdentityIcon is not null;
    public bool HasIdentityGlyph => IdentityGlyph is not null;
    public bool HasIdentityMark => HasIdentityIcon || HasIdentityGlyph;

    public LucideIconKind IdentityGlyphKind => IdentityGlyph ?? (LucideIconKind)1382;
    public bool HasIdentityMono => !string.IsNullOrEmpty(IdentityMono);
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public bool HasFacts => Facts.Count > 0;
    public bool HasItems => Items.Count > 0;
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public bool HasDetailCaption => HasDetail && !string.IsNullOrEmpty(DetailCaption);
    public bool HasCheckbox => !string.IsNullOrEmpty(CheckboxLabel);
    public bool HasCheckboxHelp => HasCheckbox && !string.IsNullOrEmpty(CheckboxHelp);
    public bool HasFooterNote => !string.IsNullOrEmpty(FooterNote);

    /// <summary>
    /// Clear followed by Add raises one notification per change; a blank sequence leaves Facts
    /// empty and HasFacts false.
    /// </summary>
    public void ReplaceFacts(IEnumerable<ConfirmFact> facts)
    {
        Facts.Clear();
        foreach (ConfirmFact fact in facts)
            Facts.Add(fact);
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

using Zensavex.App.Services.SkillCatalog;

/// <summary>One agent on offer, as a row of the card's target list (ZENSAVEX-123): a checkbox and everything it then says.</summary>
public partial class CatalogTargetRowViewModel : ObservableObject
{
    private readonly CatalogCardViewModel _card;
    /// <summary>
    /// Set only during SetSelectedSilently; while true, the change handler does not call back into
    /// the card.
    /// </summary>
    private bool _silent;

    public CatalogTargetRowViewModel(CatalogTargetOption option, CatalogCardViewModel card)
    {
        Option = option;
        _card = card;
    }

    public CatalogTargetOption Option { get; }

    public string Label => Option.Label;

    /// <summary>Tells the card where to stand without running its change handlers again: the card decides which row wins.</summary>
    internal void SetSelectedSilently(bool value)
    {
        // Without the flag, the card's own change would call back into the card.
        _silent = true;
        IsSelected = value;
        _silent = false;
    }

    [ObservableProperty]
    private bool isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a row turning on notifies the card; unchecking a row leaves the current selection
        // in place.
        if (value && !_silent)
        {
            _card.Select(this);
        }
    }
}

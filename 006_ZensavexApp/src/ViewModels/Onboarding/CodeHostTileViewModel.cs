using Zensavex.Application.Services.CodeHosts;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// One code host as a tile in the selector, present whether or not it is connected
/// </summary>
public sealed partial class CodeHostTileViewModel : ObservableObject
{
    private readonly Action<CodeHostTileViewModel> _selected;

    /// <summary>
    /// Name is taken once from the kind. A tile never changes kind.
    /// </summary>
    internal CodeHostTileViewModel(ProviderKind kind, Action<CodeHostTileViewModel> selected)
    {
        Kind = kind;
        Name = CodeHostKinds.NameOf(kind);
        _selected = selected;
    }

    /// <summary>The kind the tile stands for</summary>
    public ProviderKind Kind { get; }

    /// <summary>The host's name</summary>
    public string Name { get; }

    /// <summary>Whether there is an account to show</summary>
    public bool IsConnected => Account is not null;

    /// <summary>The tile's status line</summary>
    public string TileStatus => Account is null ? "Not connected" : "Connected · " + Account.DisplayName;

    /// <summary>Whether the details pane is showing this one</summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>Taking the details pane over is what selecting means</summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // Only becoming selected notifies the owner. Deselection is silent, so the owner is the
        // one that clears the other tiles.
        if (value)
        {
            _selected(this);
        }
    }

    /// <summary>The account, when there is one to show</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(TileStatus))]
    private CodeHostAccount? account;
}

/*
 * Builds one InboxTypeChoice chip for each type the hidden-types service lists. When a chip's
 * IsHidden is toggled, the chip writes the new state back to the service and raises the static
 * Changed event, so any listener can react without holding a row instance.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class InboxTypeFilterRow : ObservableObject
{
    private SettingsSaveState saveState = SettingsSaveState.Hidden;

    /// <summary>
    /// Set once in the constructor, so it reflects the chip count at construction time only.
    /// </summary>
    public bool HasNoTypes { get; }
    public ObservableCollection<object> Chips { get; } = new();

    public SettingsSaveState SaveState { get => saveState; private set => SetProperty(ref saveState, value); }

    /// <summary>
    /// The event is static, so it is shared by all rows and by every choice that calls
    /// NotifyChanged.
    /// </summary>
    public static event Action? Changed;

    public InboxTypeFilterRow(InboxHiddenTypesService service)
    {
        foreach (var choice in service.KnownTypes)
            Chips.Add(new InboxTypeChoice(choice.ChipLabel, choice.ChipName, service));

        HasNoTypes = Chips.Count == 0;
    }

    internal static void NotifyChanged() => Changed?.Invoke();
}

public partial class InboxTypeChoice : ObservableObject
{
    public string ChipLabel { get; }
    public string ChipName { get; }

    [ObservableProperty] private bool isHidden;

    public InboxTypeChoice(string chipLabel, string chipName, InboxHiddenTypesService service)
    {
        ChipLabel = chipLabel;
        ChipName = chipName;
        // Assigning the field directly rather than IsHidden raises no PropertyChanged, so loading
        // the stored state writes nothing back to the service.
        isHidden = service.IsHidden(ChipName);

        PropertyChanged += OnPropertyChanged;

        void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, so only a real IsHidden toggle calls SetHidden
            // and then fires Changed.
            if (e.PropertyName != nameof(IsHidden)) return;
            service.SetHidden(ChipName, isHidden: isHidden);

            InboxTypeFilterRow.NotifyChanged();
        }
    }
}

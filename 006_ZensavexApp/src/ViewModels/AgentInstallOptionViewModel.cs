/*
 * Shows one install command as a selectable option and reports it to the owner's callback when it
 * becomes selected.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

public sealed partial class AgentInstallOptionViewModel : ObservableObject
{
    private readonly AgentInstallCommand _command;
    private readonly Action<AgentInstallOptionViewModel> _selected;

    [ObservableProperty]
    private bool _isSelected;

    public AgentInstallOptionViewModel(AgentInstallCommand command, Action<AgentInstallOptionViewModel> selected)
    {
        _command = command;
        _selected = selected;
    }

    public string Label => _command.Label;

    public string Text => _command.Text;

    /// <summary>
    /// Called by the generated IsSelected setter after a change; only true calls back, so
    /// deselecting reports nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value)
        {
            _selected(this);
        }
    }
}

using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.Views;

public partial class FirstLaunchStripView : UserControl
{
    /// <summary>
    /// One delegate instance is kept so the same reference can be matched later when detaching.
    /// </summary>
    private readonly Func<string, Task> _copy;
    private FirstLaunchStripViewModel? _vm;

    public FirstLaunchStripView()
    {
        InitializeComponent();

        _copy = CopyToClipboardAsync;

        // Re-wire whenever Avalonia hands the control a (new) view-model.
        DataContextChanged += (_, _) => OnDataContextChanged();

        // Clicks on the strip's buttons may hand the terminal the keyboard afterwards.
        AddHandler(Button.ClickEvent, OnStripButtonClick, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnDataContextChanged()
    {
        // Detach from a previous VM we were the copy callback for.
        if (_vm is not null && ReferenceEquals(_vm.CopyText, _copy))
        {
            _vm.CopyText = null;
        }

        _vm = DataContext as FirstLaunchStripViewModel;
        // Existing callbacks are not overwritten.
        if (_vm is not null && _vm.CopyText is null)
        {
            _vm.CopyText = _copy;
        }
    }

    private Task CopyToClipboardAsync(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no top-level yet (control not attached), copying quietly does nothing.
        return clipboard is null ? Task.CompletedTask : clipboard.SetTextAsync(text);
    }

    private void OnStripButtonClick(object? sender, RoutedEventArgs e)
    {
        // Every strip button hands focus to the agent terminal, except the
        // fix-the-CLI and start-over recoveries.
        if (e.Source is not Button button || button.Name is "StripFixCliButton" or "StripStartOverButton")
        {
            return;
        }

        // Only the hosting AiPanelView takes focus back; with no such ancestor the click leaves
        // focus where it is.
        this.FindAncestorOfType<AiPanelView>()?.FocusTerminalAfterStripClick();
    }
}

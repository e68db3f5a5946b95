/*
 * Opening the window asks the view model to load its selected pane, and Reveal finds a named
 * control, expands every Expander around it, then scrolls it into view and focuses it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;
using System;
using System.Linq;

namespace Zensavex.App.Views;

public partial class SettingsWindow : Window
{
    private bool _acceptedClose;
    private SettingsViewModel? _viewModel;

    public SettingsWindow()
    {
        InitializeComponent();
        // The handlers live in SettingsWindow.axaml.cs, which also watches the view model's
        // changes and the window's activation.
        DataContextChanged += OnDataContextChanged;
        Closing += OnClosing;
        Closed += OnClosed;
        Activated += OnActivated;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // When no view model is set yet, the load is skipped; its returned task isn't awaited.
        _viewModel?.EnsureSelectedPaneLoadedAsync();
    }

    private void Reveal(string name)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The logical tree is searched first; the visual tree is the fallback for controls the
            // logical tree doesn't hold.
            var target = this.GetLogicalDescendants().OfType<Control>()
                             .FirstOrDefault(c => c.Name == name)
                         ?? this.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);
            if (target is null) return;
            if (target is Expander expander) expander.IsExpanded = true;
            // Both ancestor chains are walked, since an Expander may sit in only one of them.
            foreach (var parent in target.GetLogicalAncestors().OfType<Expander>())
                parent.IsExpanded = true;
            foreach (var parent in target.GetVisualAncestors().OfType<Expander>())
                parent.IsExpanded = true;
            // A second Loaded-priority post lets the newly expanded content lay out before
            // scrolling.
            Dispatcher.UIThread.Post(() =>
            {
                UpdateLayout();
                target.BringIntoView();
                // A target that can't take focus passes it to its first visible, enabled,
                // focusable descendant; if there is none, focus doesn't change.
                var focusable = target.Focusable ? target :
                    target.GetVisualDescendants().OfType<Control>()
                          .FirstOrDefault(c => c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
                focusable?.Focus();
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Loaded);
    }
}

/*
 * Adds a copy-name menu to the name chip of the workspace dialog and copies agent install commands
 * to the clipboard. On opening, the window focuses itself and looks for a button named NameChip in
 * the panel holding the name text box. If that button has no flyout yet, it gets a one-entry menu
 * flyout that copies the name text, a chevron image as content, a pointer handler that toggles the
 * menu, and a queued attempt to open the menu. The install-help click handler copies the command
 * text from the clicked button's data context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Application.UI;
using Serilog;

namespace Zensavex.App.Views;

public partial class CreateWorkspaceDialog : Window
{
    public CreateWorkspaceDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        Focus();

        var nameBox = this.FindControl<TextBox>("NameTextBox");
        if (nameBox != null)
        {
            ShowChipMenuIfDraft(nameBox);
        }
    }

    private void ShowChipMenuIfDraft(TextBox nameBox)
    {
        // Uses the nearest Panel ancestor of the text box, falling back to its direct parent when
        // that is a Panel.
        var headerRow = nameBox.FindAncestorOfType<Panel>()
                        ?? nameBox.Parent as Panel;
        if (headerRow == null)
        {
            return;
        }

        var chip = headerRow.Children.OfType<Button>().FirstOrDefault(b => b.Name == "NameChip");
        // An existing flyout means the menu is already attached, so a later open adds no second
        // menu or handler.
        if (chip == null || chip.Flyout is not null)
        {
            return;
        }

        var menuItems = new List<ChipMenuRow>
        {
            new()
            {
                Header = "Copy Name",
                Icon = LucideIcons.Copy16,
                Command = new ZensavexCommand(() =>
                {
                    var topLevel = TopLevel.GetTopLevel(nameBox);
                    var clipboard = topLevel?.Clipboard;
                    if (clipboard == null)
                    {
                        return;
                    }

                    // The copy is not awaited, and a null name is copied as an empty string.
                    _ = clipboard.SetTextAsync(nameBox.Text ?? "");
                }),
            },
        };

        var flyout = new MenuFlyout();
        LiquidGlassFlyout.ApplyStyle(flyout);
        ChipMenuFlyout.SyncItemsSource(flyout, menuItems);

        chip.Content = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 2,
            Children =
            {
                new Image { Source = LucideIcons.ChevronDown16, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // Pressing while the menu is open hides it; otherwise it opens at the chip.
        chip.PointerPressed += (_, _) =>
        {
            var isOpen = chip.Flyout is { IsOpen: true };
            if (isOpen)
            {
                chip.Flyout.Hide();
                return;
            }
            flyout.ShowAt(chip);
        };

        // Runs after work of higher priority; it opens the menu only if a flyout is assigned,
        // closed, and the chip is visible.
        Dispatcher.UIThread.Post(() =>
        {
            var f = chip.Flyout;
            if (f is { IsOpen: false })
            {
                if (chip.IsEffectivelyVisible)
                {
                    f.ShowAt(chip);
                }
            }
        }, DispatcherPriority.Background);

        chip.AttachedToVisualTree += (_, _) =>
        {
            chip.Flyout = flyout;
        };
        // The flyout is assigned now when the chip is already in a visual tree, and again whenever
        // it is attached.
        if (chip.GetVisualRoot() != null)
        {
            chip.Flyout = flyout;
        }

        Log.Debug("Attached chip menu with {Count} entry (Copy Name)", menuItems.Count);
    }

    private async void OnAgentInstallHelpClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not AgentInstallCommand cmd)
        {
            return;
        }

        // This is an async void handler, so clipboard errors are caught and logged here.
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            var clipboard = topLevel?.Clipboard;
            if (clipboard == null)
            {
                return;
            }

            await clipboard.SetTextAsync(cmd.Text);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not copy the install command");
        }
    }
}

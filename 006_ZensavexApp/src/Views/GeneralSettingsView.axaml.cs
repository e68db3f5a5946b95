/*
 * Sizes the custom command text box to fill the space left beside the Actions panel inside
 * CommandEdit, recomputing whenever that panel's visibility or size changes, and moves focus to
 * the editor combo box when the text box loses focus while hidden.
 */
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using Zensavex.Domain;

namespace Zensavex.App.Views;

public partial class GeneralSettingsView : UserControl
{
    private const double CommandColumnWidth = 300;
    private const double PairSpacing = 8.0;
    private const double MinCommandInputWidth = 120;
    /// <summary>
    /// Null when CommandEdit has no Actions panel; then no handlers attach and the input's width is
    /// never adjusted here.
    /// </summary>
    private readonly StackPanel? _pair;

    public GeneralSettingsView()
    {
        InitializeComponent();
        _pair = CommandEdit.FindControl<StackPanel>("Actions");
        if (_pair is not null)
        {
            _pair.PropertyChanged += (_, change) =>
            {
                if (change.Property == IsVisibleProperty)
                {
                    FitCommandInput();
                }
            };
            _pair.SizeChanged += (_, _) => FitCommandInput();
        }

        // When the input hides while it holds focus and nothing visible takes
        // over, hand focus to the Editor combo.
        CustomCommandInput.LostFocus += (_, _) =>
        {
            // Posting defers the check until after the current focus change, so visibility and the
            // newly focused element have settled.
            Dispatcher.UIThread.Post(() =>
            {
                if (!CustomCommandInput.IsEffectivelyVisible
                    && EditorComboBox.IsEffectivelyVisible
                    && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is null or Visual { IsEffectivelyVisible: false })
                {
                    EditorComboBox.Focus();
                }
            });
        };
    }

    private void FitCommandInput()
    {
        // A visible 100-wide pair gives max(120, 300 - 8 - 100 - 1) = 191; a 200-wide pair gives
        // 91, raised to 120; a hidden or unmeasured pair gives 300.
        var width = _pair is { IsVisible: true, Bounds.Width: > 0 }
            ? Math.Max(MinCommandInputWidth, CommandColumnWidth - PairSpacing - _pair.Bounds.Width - 1)
            : CommandColumnWidth;
        // Width is written only when it differs by more than a hundredth, so repeated events with
        // the same result change nothing.
        if (Math.Abs(CustomCommandInput.Width - width) > .01)
        {
            CustomCommandInput.Width = width;
        }
    }
}

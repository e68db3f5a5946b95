/*
 * Builds one footer row of the problem-report dialog in code and returns its root Border. The row
 * has a checkbox for attaching system info, wrapping explanatory and warning text, a compact
 * system-info summary and a "Preview" link button. Every value comes from a binding by property
 * name against the inherited DataContext, with names taken from ReportProblemDialogViewModel.
 * Theme brushes are bound through resource observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views
{

    public partial class ReportProblemDialog : Window
    {

        private partial class XamlClosure_38
        {
            /// <summary>
            /// Each call creates a fresh, independent control tree with the Border as its root; the
            /// caller is responsible for placing it.
            /// </summary>
            public static object Build_2(System.IServiceProvider serviceProvider)
            {
                // Only the top edge is drawn, which gives a one-pixel divider between this row and
                // the content above it.
                var border = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0)
                };
                // The brush is bound through a resource observable instead of being read once, so
                // it follows later resource or theme changes.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("InnerPanelBorderBrush"));

                // Columns are checkbox, info panel, system info and preview button; only the info
                // panel is star-sized, so its wrapping text takes whatever width the three Auto
                // columns leave.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    Margin = new Thickness(10, 8, 10, 8)
                };
                border.Child = grid;

                // Zero minimum sizes and padding shrink the checkbox to its glyph, so it sits
                // tight against the text with only the 8-pixel right margin.
                var includeCheckBox = new CheckBox
                {
                    MinWidth = 0,
                    MinHeight = 0,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(includeCheckBox, 0);
                includeCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(ReportProblemDialogViewModel.IsIncludedSystemInfo)));
                // When CanAttachVersionInfo is false the checkbox is disabled, so the user cannot
                // change IsIncludedSystemInfo from here.
                includeCheckBox.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ReportProblemDialogViewModel.CanAttachVersionInfo)));
                grid.Children.Add(includeCheckBox);

                var infoPanel = new StackPanel
                {
                    Spacing = 2
                };
                Grid.SetColumn(infoPanel, 1);
                grid.Children.Add(infoPanel);

                var addressedText = new TextBlock
                {
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap
                };
                addressedText.Bind(TextBlock.ForegroundProperty, addressedText.GetResourceObservable("TextSecondaryBrush"));

                // The TextBlock is built from two runs: first the bound support email in semibold
                // primary colour, then InfoAddressedLine.
                var supportEmailRun = new Run
                {
                    FontWeight = FontWeight.SemiBold
                };
                supportEmailRun.Bind(Run.TextProperty, new Binding(nameof(ReportProblemDialogViewModel.SupportEmail)));
                supportEmailRun.Bind(TextElement.ForegroundProperty, supportEmailRun.GetResourceObservable("TextPrimaryBrush"));
                addressedText.Inlines!.Add(supportEmailRun);

                var addressedLineRun = new Run();
                // This run sets no foreground of its own, so it inherits the secondary brush from
                // the enclosing TextBlock.
                addressedLineRun.Bind(Run.TextProperty, new Binding(nameof(ReportProblemDialogViewModel.InfoAddressedLine)));
                addressedText.Inlines.Add(addressedLineRun);

                infoPanel.Children.Add(addressedText);

                var helpText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                helpText.Classes.Add("dialog-help");
                helpText.Bind(TextBlock.TextProperty, new Binding(nameof(ReportProblemDialogViewModel.CanAttachVersionInfoHelpText)));
                // The help and warning texts each have their own visibility flag, so either, both
                // or neither may show.
                helpText.Bind(Visual.IsVisibleProperty, new Binding(nameof(ReportProblemDialogViewModel.IsVersionInfoHelpVisible)));
                infoPanel.Children.Add(helpText);

                var warningText = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                warningText.Bind(TextBlock.TextProperty, new Binding(nameof(ReportProblemDialogViewModel.CanAttachVersionInfoWarning)));
                warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("WarningTextBrush"));
                warningText.Bind(Visual.IsVisibleProperty, new Binding(nameof(ReportProblemDialogViewModel.IsVersionInfoWarningVisible)));
                infoPanel.Children.Add(warningText);

                var systemInfoText = new TextBlock
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(systemInfoText, 2);
                systemInfoText.Bind(TextBlock.TextProperty, new Binding(nameof(ReportProblemDialogViewModel.SystemInfo)));
                // The monospace font is read once, when the row is built, rather than bound. The
                // resource may be a FontFamily or a font name string; any other type, or a missing
                // key, leaves the default font.
                if (Application.Current != null && Application.Current.TryFindResource("MonoFontFamily", out var monoFont))
                {
                    if (monoFont is FontFamily fontFamily)
                    {
                        systemInfoText.FontFamily = fontFamily;
                    }
                    else if (monoFont is string fontName)
                    {
                        systemInfoText.FontFamily = new FontFamily(fontName);
                    }
                }
                // The dim brush stays bound, unlike the font, so it can still follow resource
                // changes.
                systemInfoText.Bind(TextBlock.ForegroundProperty, systemInfoText.GetResourceObservable("TextDimBrush"));
                grid.Children.Add(systemInfoText);

                var previewButton = new Button
                {
                    Content = "Preview",
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(previewButton, 3);
                previewButton.Classes.Add("link");
                previewButton.Bind(Button.CommandProperty, new Binding(nameof(ReportProblemDialogViewModel.OpenSystemInfoInTextEditorCommand)));
                // The button is visible only while IsIncludedSystemInfo is true, so Preview is
                // offered only when system info will be attached.
                previewButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(ReportProblemDialogViewModel.IsIncludedSystemInfo)));
                grid.Children.Add(previewButton);

                return border;
            }
        }
    }

}

/*
 * Builds in code the control trees for the create-workspace dialog's templates: a header with the
 * selected harness's brand mark, its name and a "Not installed" tag; a spaced stack panel; a grid
 * row showing the install command with a Copy button; a trimmed text item; a folder scan panel;
 * and a wrap panel. Every Build_ method takes the service provider from the XAML runtime and
 * returns a fresh control, using the provider where needed for the name scope, root dialog,
 * resources and converters. Most bindings are made through ItemBinding, which walks dotted paths
 * by reflection on the bound item.
 */
#pragma warning disable 1591
#pragma warning disable 8603
#pragma warning disable 8618
#pragma warning disable 8619
#pragma warning disable 8625
#pragma warning disable 8629

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views
{
    /// <summary>
    /// View
    /// </summary>
    public partial class CreateWorkspaceDialog : global::Avalonia.Controls.Window
    {
        private partial class XamlClosure_15
        {
            /// <summary>
            /// Splits the path on dots and adds one read-only step per segment, so
            /// "SelectedHarness.Name" becomes two steps. Each step looks the property up on the
            /// current object's runtime type; if no such property exists, the null-conditional
            /// makes the step yield null instead of throwing. Because the accessor is INPC-based,
            /// property-changed notifications from the item refresh the binding.
            /// </summary>
            private static CompiledBindingExtension ItemBinding(string path)
            {
                var builder = new CompiledBindingPathBuilder();
                foreach (var propertyName in path.Split('.'))
                {
                    builder = builder.Property(
                        new ClrPropertyInfo(propertyName, item => item.GetType().GetProperty(propertyName)?.GetValue(item), null, typeof(object)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBindingExtension(builder.Build());
            }

            public static object Build_4(IServiceProvider provider)
            {
                // The service may be absent or of another type, so the cast can give null; the
                // later Register calls are then skipped through the null-conditional.
                var nameScope = provider.GetService(typeof(INameScope)) as INameScope;

                var root = new StackPanel
                {
                    Spacing = 1,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                root.Children.Add(header);

                var brandMark = new Path
                {
                    Name = "HarnessBrandMark",
                    Width = 11,
                    Height = 11,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                header.Children.Add(brandMark);
                // Registering under the same name lets name lookups from the dialog find this
                // element.
                nameScope?.Register("HarnessBrandMark", brandMark);

                // Both the geometry and the fill bind to the whole SelectedHarness object, and
                // each converter maps that object to its own value.
                var geometryBinding = ItemBinding("SelectedHarness");
                geometryBinding.Converter = (IValueConverter)new HarnessBrandGeometryConverter().ProvideValue(provider);
                brandMark.Bind(Path.DataProperty, geometryBinding.ProvideValue(provider));

                var brushBinding = ItemBinding("SelectedHarness");
                brushBinding.Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(provider);
                brandMark.Bind(Shape.FillProperty, brushBinding.ProvideValue(provider));

                var harnessName = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 96,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // MaxWidth 96 with character ellipsis keeps long harness names from widening the
                // header.
                harnessName.Bind(TextBlock.TextProperty, ItemBinding("SelectedHarness.Name").ProvideValue(provider));
                header.Children.Add(harnessName);

                var notInstalledTag = new TextBlock
                {
                    Name = "HarnessNotInstalledTag",
                    Classes = { "harness-missing-tag" },
                    Text = "Not installed",
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                root.Children.Add(notInstalledTag);
                nameScope?.Register("HarnessNotInstalledTag", notInstalledTag);

                // A dynamic resource re-resolves if the WarningTextBrush resource changes later,
                // unlike a static lookup.
                notInstalledTag.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningTextBrush").ProvideValue(provider));

                // The converter receives two values in order: DetectedWhitelisted from the list's
                // view model, then SelectedHarness from the item, and its result drives the tag's
                // visibility.
                var visibility = new MultiBinding
                {
                    Converter = (IMultiValueConverter)new ContainsStringConverter().ProvideValue(provider)
                };
                // Ancestor with level 0 takes the nearest ListBox above this element; its
                // DataContext must be a CreateWorkspaceDialogViewModel for the type cast step to
                // succeed.
                var detectedWhitelisted = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ListBox), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<CreateWorkspaceDialogViewModel>()
                    .Property(
                        new ClrPropertyInfo("DetectedWhitelisted", o => ((CreateWorkspaceDialogViewModel)o).DetectedWhitelisted, null, typeof(object)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                visibility.Bindings.Add(detectedWhitelisted.ProvideValue(provider));
                visibility.Bindings.Add(ItemBinding("SelectedHarness").ProvideValue(provider));
                notInstalledTag.Bind(Visual.IsVisibleProperty, visibility);

                return root;
            }

            public static object Build_5(IServiceProvider provider)
            {
                var panel = new StackPanel();
                // Template priority lets styles or local values set on the panel override this
                // spacing of 4.
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            public static object Build_6(IServiceProvider provider)
            {
                // The root object is cast directly, so this throws if the template is loaded under
                // anything other than a CreateWorkspaceDialog; the dialog is needed to wire the
                // Copy handler.
                var dialog = (CreateWorkspaceDialog)((IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))).RootObject;

                // Column 0 is fixed at 72 pixels for the label, column 1 takes the remaining width
                // for the command, and column 2 is sized to the button.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("72,*,Auto"),
                    ColumnSpacing = 8
                };

                var commandLabel = new TextBlock
                {
                    Classes = { "dialog-help" },
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(commandLabel, 0);
                commandLabel.Bind(TextBlock.TextProperty, ItemBinding("SelectedHarness.OnboardingCommandLabel").ProvideValue(provider));
                grid.Children.Add(commandLabel);

                var installCommand = new SelectableTextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(installCommand, 1);
                installCommand.Bind(TextBlock.TextProperty, ItemBinding("SelectedHarness.InstallCommand").ProvideValue(provider));
                // If the resource is missing or not a FontFamily, the pattern fails and the
                // command keeps the inherited font.
                if (new StaticResourceExtension("MonoFontFamily").ProvideValue(provider) is FontFamily monoFont)
                {
                    installCommand.FontFamily = monoFont;
                }
                grid.Children.Add(installCommand);

                var copyButton = new Button
                {
                    Classes = { "outline" },
                    Padding = new Thickness(8, 3, 8, 3),
                    FontSize = 11.5,
                    Content = "Copy"
                };
                Grid.SetColumn(copyButton, 2);
                ToolTip.SetTip(copyButton, "Copy the command");
                var automationName = ItemBinding("SelectedHarness.OnboardingCommandLabel");
                // The label fills {0}; a label of "Setup" yields the accessible name "Copy the
                // Setup command".
                automationName.StringFormat = "Copy the {0} command";
                copyButton.Bind(AutomationProperties.NameProperty, automationName.ProvideValue(provider));
                // Each call builds a new grid and subscribes the dialog's handler to that grid's
                // button.
                copyButton.Click += dialog.OnCopyInstallCommand;
                grid.Children.Add(copyButton);

                return grid;
            }

            public static object Build_7(IServiceProvider provider)
            {
                var text = new TextBlock
                {
                    MaxWidth = 140,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // A compiled binding with no path binds to the DataContext itself, so the item
                // object is shown as text, trimmed at 140 pixels.
                text.Bind(TextBlock.TextProperty, new CompiledBindingExtension().ProvideValue(provider));
                return text;
            }

            public static object Build_8(IServiceProvider provider)
            {
                // Returns a new FolderScanPanel on every call, so no panel instance is shared
                // between uses.
                return new FolderScanPanel();
            }

            public static object Build_9(IServiceProvider provider)
            {
                var panel = new WrapPanel();
                // Horizontal and vertical gaps are both 4, at template priority so styles can
                // override them.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 4d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }
        }
    }
}

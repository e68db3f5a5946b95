/*
 * Builds in code the visual tree for one onboarding project row, with every value bound by name to
 * an OnboardingProjectRowViewModel through the data context. Build_6 lays out a six-column grid
 * holding a folder icon, name, path, source badges, last-used label and a result cell. The result
 * cell stacks a status text and a retry button. Build_7 supplies the horizontal panel the badges
 * sit in, and Build_8 wraps Build_9 as a data template typed to the row view model. Every call
 * creates new controls, and the IServiceProvider is passed down to the nested builders.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels.Onboarding;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class OnboardingProjectView : UserControl
{
    private partial class XamlClosure_39
    {
        public static object Build_6(IServiceProvider param)
        {
            // Children are placed in columns 0 to 5 in the order added below; only the path column
            // is "*", so it takes the leftover width while the others size to their content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 10
            };

            var folderIcon = new LucideIcon
            {
                Kind = LucideIconKind.FolderOpen,
                Size = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            folderIcon.Classes.Add("onboarding-row-folder");
            // Column 0 is the grid default, so the icon needs no SetColumn call.
            grid.Children.Add(folderIcon);

            var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameText, 1);
            nameText.Classes.Add("onboarding-row-name");
            // Bindings use nameof, so renaming a view-model property keeps the binding path in
            // step with it.
            nameText.Bind(TextBlock.TextProperty, new Binding(nameof(OnboardingProjectRowViewModel.Name)));
            grid.Children.Add(nameText);

            var pathText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(pathText, 2);
            pathText.Classes.Add("onboarding-row-path");
            pathText.Bind(TextBlock.TextProperty, new Binding(nameof(OnboardingProjectRowViewModel.SourcePath)));
            grid.Children.Add(pathText);

            var badges = new ItemsControl { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(badges, 3);
            badges.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(OnboardingProjectRowViewModel.SourceBadges)));
            // The item template comes from a resource lookup keyed "OnboardingSourceMark", so it
            // resolves once the control sits in a tree that holds that resource.
            badges.Bind(ItemsControl.ItemTemplateProperty, badges.GetResourceObservable("OnboardingSourceMark"));
            // The lambda captures param, and each panel request builds a new StackPanel through
            // Build_7.
            badges.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_7(param));
            grid.Children.Add(badges);

            var usedText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(usedText, 4);
            usedText.Classes.Add("onboarding-row-used");
            usedText.Bind(TextBlock.TextProperty, new Binding(nameof(OnboardingProjectRowViewModel.LastUsedLabel)));
            grid.Children.Add(usedText);

            // A Panel overlays its children, so the result text and the retry button share this
            // cell, which keeps at least 104 units of width.
            var resultPanel = new Panel
            {
                MinWidth = 104,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(resultPanel, 5);
            grid.Children.Add(resultPanel);

            var resultText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            resultText.Classes.Add("onboarding-row-result");
            resultText.BindClass("ok", new Binding(nameof(OnboardingProjectRowViewModel.IsSuccess)), null);
            // The two classes follow two separate booleans, so if both were true, both classes
            // would apply at once.
            resultText.BindClass("muted", new Binding(nameof(OnboardingProjectRowViewModel.IsNotSuccess)), null);
            resultText.Bind(TextBlock.TextProperty, new Binding(nameof(OnboardingProjectRowViewModel.ResultLabel)));
            resultPanel.Children.Add(resultText);

            var retryButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
            retryButton.Classes.Add("outline");
            retryButton.Classes.Add("onboarding-inline");
            // Only the button's visibility is bound; the result text underneath stays visible in
            // every state.
            retryButton.Bind(Visual.IsVisibleProperty, new Binding(nameof(OnboardingProjectRowViewModel.IsFailure)));
            retryButton.Bind(Button.CommandProperty, new Binding(nameof(OnboardingProjectRowViewModel.RetryCommand)));
            // The button shows only an icon and "Retry", so for a row named "Docs" assistive tools
            // get "Retry adding Docs".
            retryButton.Bind(AutomationProperties.NameProperty, new Binding(nameof(OnboardingProjectRowViewModel.Name))
            {
                StringFormat = "Retry adding {0}"
            });

            var retryContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            retryContent.Children.Add(new LucideIcon
            {
                Kind = LucideIconKind.RotateCcw,
                Size = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
            retryContent.Children.Add(new TextBlock
            {
                Text = "Retry",
                VerticalAlignment = VerticalAlignment.Center
            });
            retryButton.Content = retryContent;
            resultPanel.Children.Add(retryButton);

            return grid;
        }

        public static object Build_7(IServiceProvider param)
        {
            var panel = new StackPanel();
            // Template priority lets local values and style triggers override these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            return panel;
        }

        public static object Build_8(IServiceProvider param)
        {
            // Both lambda arguments are ignored, so the built controls reach the item only through
            // their data context.
            return new FuncDataTemplate<OnboardingProjectRowViewModel>((_, _) => (Control)Build_9(param));
        }
    }
}

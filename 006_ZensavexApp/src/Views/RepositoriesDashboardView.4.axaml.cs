/*
 * Builds one clickable row of the repository list in code: a transparent button that stretches to
 * full width and holds a five-column grid. The grid shows a status dot, the name and path, either
 * the branch or an unavailability warning, a workspace summary, the last-opened text and an
 * add-workspace icon button. Text values bind to properties of the row's own data context. Both
 * commands are taken from the nearest ancestor Window's DataContext through WindowBinding, and
 * each gets the row's Repository as its parameter. Colours come from theme resources through
 * BindResource, so they follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Lucide.Avalonia;
using LucideIconKind = Lucide.Avalonia.LucideIconKind;

namespace Zensavex.App.Views;

public partial class RepositoriesDashboardView : UserControl
{
    private partial class XamlBuilder
    {
        /// <summary>
        /// Every binding here is relative, so the same tree works for whatever item becomes the
        /// returned button's data context.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var rowButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4),
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The command lives on the window's view model rather than on the row item, so it is
            // found by an ancestor lookup, while the parameter comes from the row item.
            rowButton.Bind(Button.CommandProperty, WindowBinding("OpenRepositoryCommand"));
            rowButton.Bind(Button.CommandParameterProperty, new Binding("Repository"));

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,150,90,70,30"),
                ColumnSpacing = 10
            };
            rowButton.Content = rowGrid;

            // Status dot with repository name and path
            var nameGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameGrid, 0);
            rowGrid.Children.Add(nameGrid);

            nameGrid.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Fill = new SolidColorBrush(Color.FromUInt32(0xFF2A3A30))
            });

            var nameText = new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            nameGrid.Children.Add(nameText);

            var nameRun = new Run { FontWeight = FontWeight.SemiBold };
            nameRun.Bind(Run.TextProperty, new Binding("Name"));
            BindResource(nameRun, TextElement.ForegroundProperty, "TextPrimaryBrush");
            // The name, a space and the path share one TextBlock, so a long path and name are
            // trimmed together with a single trailing ellipsis.
            nameText.Inlines!.Add(nameRun);
            nameText.Inlines.Add(" ");

            var pathRun = new Run { FontSize = 10.5 };
            pathRun.Bind(Run.TextProperty, new Binding("Path"));
            BindResource(pathRun, TextElement.ForegroundProperty, "TextFaintBrush");
            nameText.Inlines.Add(pathRun);

            // Warning shown while the repository is unavailable
            var unavailableText = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The warning and the branch text both sit in column 1. Their visibility is bound to
            // IsUnavailable and to its negation, so exactly one of them shows.
            Grid.SetColumn(unavailableText, 1);
            rowGrid.Children.Add(unavailableText);
            // When UnavailableReason is null, TargetNullValue shows the literal "Unavailable"
            // instead of an empty text.
            unavailableText.Bind(TextBlock.TextProperty, new Binding("UnavailableReason") { TargetNullValue = "Unavailable" });
            BindResource(unavailableText, TextBlock.ForegroundProperty, "ToneAmberBrush");
            unavailableText.Bind(Visual.IsVisibleProperty, new Binding("IsUnavailable"));

            var branchText = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(branchText, 1);
            rowGrid.Children.Add(branchText);
            branchText.Bind(TextBlock.TextProperty, new Binding("CurrentBranch"));
            BindResource(branchText, TextBlock.ForegroundProperty, "TextFaintBrush");
            branchText.Bind(Visual.IsVisibleProperty, new Binding("!IsUnavailable"));

            var workspacesText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(workspacesText, 2);
            rowGrid.Children.Add(workspacesText);
            workspacesText.Bind(TextBlock.TextProperty, new Binding("WorkspaceSummary"));
            BindResource(workspacesText, TextBlock.ForegroundProperty, "TextMutedBrush");

            var lastOpenedText = new TextBlock
            {
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lastOpenedText, 3);
            rowGrid.Children.Add(lastOpenedText);
            lastOpenedText.Bind(TextBlock.TextProperty, new Binding("LastOpenedText"));
            BindResource(lastOpenedText, TextBlock.ForegroundProperty, "TextFaintBrush");

            var newWorkspaceButton = new Button
            {
                IsTabStop = false,
                Content = new LucideIcon
                {
                    Kind = LucideIconKind.Plus,
                    Size = 12
                }
            };
            Grid.SetColumn(newWorkspaceButton, 4);
            // These classes let the application's styles set the button's flat, small look.
            newWorkspaceButton.Classes.Add("icon-flat");
            newWorkspaceButton.Classes.Add("mini");
            newWorkspaceButton.Classes.Add("repo-add-workspace");
            ToolTip.SetTip(newWorkspaceButton, "New workspace");
            newWorkspaceButton.Bind(Button.CommandProperty, WindowBinding("NewWorkspaceCommand"));
            newWorkspaceButton.Bind(Button.CommandParameterProperty, new Binding("Repository"));
            rowGrid.Children.Add(newWorkspaceButton);

            return rowButton;
        }

        private static Binding WindowBinding(string path)
        {
            // For example, "OpenRepositoryCommand" becomes DataContext.OpenRepositoryCommand on
            // the first Window found above the row. While the row is not under a Window, the
            // binding has no source.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable yields the resource's current value and yields again whenever
            // it changes, for example on a theme switch, so the bound property updates without
            // rebuilding the row.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}

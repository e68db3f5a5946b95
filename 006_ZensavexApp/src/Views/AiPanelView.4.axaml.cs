/*
 * Builds the AI panel's controls in code. A branch menu row is a button that binds its selected
 * class, enabled state, accessible name, command and text to the branch item in its data context.
 * Small factories return fresh detail, diff and folder-review views.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views
{
    public partial class AiPanelView
    {
        private Control CreateBranchMenuRow()
        {
            var button = new Button();
            button.Classes.Add("menu-row");
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
            // The row's own DataContext is the item, so the command path climbs to the nearest
            // ItemsControl ancestor and reads SelectBranchCommand from that control's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(BranchSwitcherViewModel.SelectBranchCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less Binding passes the row's whole DataContext item as the parameter, so the
            // command receives the branch that was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // This handler is attached in addition to the bound command, so a click triggers both.
            button.Click += OnBranchSwitchRowClick;

            // The star column gives the name the leftover width, where it trims with an ellipsis,
            // while the description keeps its natural width on the right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            button.Content = grid;

            var label = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Classes.Add("menu-row-label");
            label.Classes.Add("mono");
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(label);

            var description = new TextBlock
            {
                FontSize = 11,
                Margin = new Avalonia.Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(description, 1);
            description.Classes.Add("menu-row-description");
            // Binding to the resource observable keeps the brush in step if TextMutedBrush is
            // replaced later, rather than reading it once.
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextMutedBrush"));
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(description);

            return button;
        }

        /// <summary>
        /// Each factory call builds a new instance, and nothing is cached between calls.
        /// </summary>
        private static Control CreateWorktreeDetail()
        {
            return new WorktreeDetailView();
        }

        private static Control CreateDiffPane()
        {
            return new DiffPane();
        }

        private static Control CreateFolderSessionReview()
        {
            return new FolderSessionReviewView();
        }
    }
}

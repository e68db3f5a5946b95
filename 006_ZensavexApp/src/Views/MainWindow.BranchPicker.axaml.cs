/*
 * Builds branch-picker rows for the main window in code rather than markup. Each row binds its
 * text, hints and status glyph to the item it displays. Its menu commands are looked up on the
 * window's DataContext through an ancestor binding, and the item's Branch or BranchName is passed
 * as the command parameter. Menu entries and separators show or hide with the item's IsLocal or
 * HasNoWorktree flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One row of the branch picker: a full-width button with the branch glyph,
    /// its name, a "no worktree" hint and a status glyph. Its context flyout
    /// holds the branch actions, bound to the window's view-model.
    /// </summary>
    private Button BuildBranchPickerRow()
    {
        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        row.Classes.Add("picker-row");
        // Both handlers live elsewhere in the window class; the row only wires them here.
        row.Click += OnBranchItemPicked;
        row.ContextRequested += OnRowContextRequested;

        // Apart from the last entry, every entry and both separators are visible only when IsLocal
        // is true, so a non-local row offers at most "Create worktree", and only when
        // HasNoWorktree is true.
        var menu = new MenuFlyout();
        menu.Items.Add(BranchMenuItem("Merge into current…", "MergeBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuItem("Rebase current onto…", "RebaseOntoBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuItem("Cherry-pick from this branch…", "CherryPickFromBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuItem("Revert commits on this branch…", "RevertOnBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuSeparator());
        menu.Items.Add(BranchMenuItem("Rename branch…", "RenameBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuItem("Delete branch…", "DeleteBranchCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuSeparator());

        // Unlike the fixed entries, this one takes its header text from the view-model, so the
        // label follows BranchActionHeader while the item supplies visibility and parameter.
        var branchAction = new MenuItem();
        branchAction.Bind(MenuItem.HeaderProperty, WindowViewModelBinding("BranchActionHeader"));
        branchAction.Bind(IsVisibleProperty, new Binding("IsLocal"));
        branchAction.Bind(MenuItem.CommandProperty, WindowViewModelBinding("BranchActionCommand"));
        branchAction.Bind(MenuItem.CommandParameterProperty, new Binding("Branch"));
        menu.Items.Add(branchAction);

        menu.Items.Add(BranchMenuItem("Open in terminal", "OpenBranchInTerminalCommand", "IsLocal", "Branch"));
        menu.Items.Add(BranchMenuItem("Open in external editor", "OpenBranchInEditorCommand", "IsLocal", "Branch"));
        // This entry passes BranchName rather than the Branch object, so CreateWorktreeCommand
        // receives the plain name.
        menu.Items.Add(BranchMenuItem("Create worktree for this branch…", "CreateWorktreeCommand", "HasNoWorktree", "BranchName"));
        row.ContextFlyout = menu;

        // The star column lets the name take all spare width, which pushes the hint and the status
        // glyph to the right edge; a non-null transparent background keeps empty areas of the grid
        // hit-testable.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
        };

        // The children are not hit-test visible, so pointer input reaches the button itself and
        // triggers its Click and context handlers.
        var branchIcon = new LucideIcon
        {
            Kind = LucideIconKind.GitBranch,
            Size = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(branchIcon, 0);
        content.Children.Add(branchIcon);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        content.Children.Add(name);

        var noWorktree = new TextBlock
        {
            Text = "no worktree",
            FontSize = 11,
            Opacity = 0.55,
            Margin = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(noWorktree, 2);
        noWorktree.Bind(IsVisibleProperty, new Binding("HasNoWorktree"));
        content.Children.Add(noWorktree);

        // Rotation is centered on the glyph, and the transform starts unrotated.
        var statusIcon = new LucideIcon
        {
            Size = 13,
            Margin = new Thickness(6, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new RotateTransform { Angle = 0 },
        };
        Grid.SetColumn(statusIcon, 3);
        statusIcon.Bind(LucideIcon.KindProperty, new Binding("Branch.StatusIcon"));
        // If Branch is null or the path cannot be resolved, the fallback hides the glyph instead
        // of leaving it visible with no kind set.
        statusIcon.Bind(IsVisibleProperty, new Binding("Branch.HasStatus") { FallbackValue = false });
        statusIcon.Bind(ToolTip.TipProperty, new Binding("Branch.StatusTooltip"));
        // BindClass adds or removes the class as the bound flag changes; a null converter means
        // the bool is used as is.
        statusIcon.BindClass("spinning", new Binding("Branch.IsBusy"), null);
        statusIcon.BindClass("waiting", new Binding("Branch.IsQueued"), null);
        // DynamicResource lookups mean the brush follows later theme or resource changes without
        // rebuilding the row.
        statusIcon.Styles.Add(new Style(x => x.OfType<LucideIcon>().Class("spinning"))
        {
            Setters = { new Setter(LucideIcon.ForegroundProperty, new DynamicResourceExtension("AccentBrush")) },
        });
        statusIcon.Styles.Add(new Style(x => x.OfType<LucideIcon>().Class("waiting"))
        {
            Setters = { new Setter(LucideIcon.ForegroundProperty, new DynamicResourceExtension("ToneAmberBrush")) },
        });
        content.Children.Add(statusIcon);

        row.Content = content;
        return row;
    }

    /// <summary>
    /// The visibleWhen and parameter paths resolve against the row's own data item, while the
    /// command path resolves on the window. For example, ("Delete branch…", "DeleteBranchCommand",
    /// "IsLocal", "Branch") yields an item that is shown when IsLocal is true and sends Branch to
    /// DeleteBranchCommand.
    /// </summary>
    private static MenuItem BranchMenuItem(string header, string command, string visibleWhen, string parameter)
    {
        var item = new MenuItem { Header = header };
        item.Bind(IsVisibleProperty, new Binding(visibleWhen));
        item.Bind(MenuItem.CommandProperty, WindowViewModelBinding(command));
        item.Bind(MenuItem.CommandParameterProperty, new Binding(parameter));
        return item;
    }

    private static Separator BranchMenuSeparator()
    {
        var separator = new Separator();
        separator.Bind(IsVisibleProperty, new Binding("IsLocal"));
        return separator;
    }

    /// <summary>
    /// The member is prefixed with DataContext and resolved from the nearest ancestor Window. For
    /// example, "MergeBranchCommand" becomes the path DataContext.MergeBranchCommand on that
    /// window, not on the row's item.
    /// </summary>
    private static Binding WindowViewModelBinding(string member) =>
        new($"DataContext.{member}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        };
}

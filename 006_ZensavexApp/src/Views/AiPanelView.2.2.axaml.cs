/*
 * Part of the AI panel view: it copies the current worktree's branch name to the clipboard and
 * confirms with a toast, supplies the panel's converter, tab template and folder-preparation
 * content, and builds each workspace tab in code. The tab's bindings are string paths resolved
 * against the tab's view model, so renaming those view-model properties breaks them silently
 * rather than at compile time.
 */
using Zensavex.App.Converters;
using Zensavex.App.Design;
using Zensavex.App.Diff;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class AiPanelView : UserControl
{
  /// <summary>
  /// Copies the current worktree's branch name to the clipboard, then surfaces the
  /// "Branch name copied" confirmation toast.
  /// </summary>
  private async void OnCopyBranchNameClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // Any missing link in this chain, or an empty name, ends the handler with no toast.
    var branch = _vm?.GitDetail?.Node.BranchName;
    if (string.IsNullOrEmpty(branch)) return;
    try
    {
      // GetTopLevel yields null when the control is not attached to a window, so a detached panel
      // does nothing.
      IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
      if (clipboard == null) return;
      await clipboard.SetTextAsync(branch);
      // The toast appears only after SetTextAsync completes; if it throws, the catch below skips
      // the toast.
      _vm?.Toasts?.Show("Branch name copied");
    }
    catch
    {
      // Clipboard unavailable (headless / denied) — nothing to do.
    }
  }

  /// <summary>
  /// Converter resource used by the panel's resizable rows.
  /// </summary>
  private static DoubleToGridLengthConverter CreateGridLengthConverter() => new DoubleToGridLengthConverter();

  /// <summary>
  /// Item template of the workspace tab strip.
  /// </summary>
  private static IDataTemplate CreateWorkspaceTabTemplate() =>
    new FuncDataTemplate<WorkspaceTabViewModel>((_, _) => BuildWorkspaceTab());

  /// <summary>
  /// Content shown while a folder session is being prepared.
  /// </summary>
  private static Control CreateFolderSessionPreparationView() => new FolderSessionPreparationView();

  /// <summary>
  /// The template calls this once per tab item, and the item becomes the DataContext that every
  /// path binding below reads from.
  /// </summary>
  private static Control BuildWorkspaceTab()
  {
    // The shared GroupName unchecks the other tabs when one is checked, and the TwoWay IsActive
    // binding writes that change back to each view model.
    var tab = new RadioButton
    {
      GroupName = "WorkspaceTabs",
      IsTabStop = false,
    };
    tab.Classes.Add("tab");
    tab.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.TwoWay });
    tab.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

    var content = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 6,
    };
    tab.Content = content;

    // Custom geometry icon when the tab provides one, otherwise a Lucide glyph.
    var pathIcon = new Avalonia.Controls.Shapes.Path
    {
      Width = 13,
      Height = 13,
      Stretch = Stretch.Uniform,
      VerticalAlignment = VerticalAlignment.Center,
    };
    pathIcon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconGeometry"));
    // The fill takes the enclosing RadioButton's Foreground, so the custom icon follows the tab's
    // styled text colour.
    pathIcon.Bind(Avalonia.Controls.Shapes.Path.FillProperty, new Binding("Foreground")
    {
      RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(RadioButton) },
    });
    pathIcon.Bind(Visual.IsVisibleProperty, new Binding("IconGeometry") { Converter = ObjectConverters.IsNotNull });
    content.Children.Add(pathIcon);

    var glyphIcon = new LucideIcon
    {
      Size = 14,
      VerticalAlignment = VerticalAlignment.Center,
    };
    glyphIcon.Bind(LucideIcon.KindProperty, new Binding("IconKind"));
    // This uses the opposite converter on the same IconGeometry path as the custom icon, so
    // exactly one of the two icons shows.
    glyphIcon.Bind(Visual.IsVisibleProperty, new Binding("IconGeometry") { Converter = ObjectConverters.IsNull });
    content.Children.Add(glyphIcon);

    var title = new TextBlock
    {
      MaxWidth = 220,
      TextTrimming = TextTrimming.CharacterEllipsis,
      VerticalAlignment = VerticalAlignment.Center,
    };
    title.Bind(TextBlock.TextProperty, new Binding("Title"));
    content.Children.Add(title);

    var badge = new Border
    {
      Name = "TabBadge",
      CornerRadius = new CornerRadius(7),
      Padding = new Thickness(5, 1, 5, 1),
      VerticalAlignment = VerticalAlignment.Center,
    };
    // A resource observable rather than a fixed brush, so the badge updates when the resource
    // changes.
    badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("SurfaceRaisedBrush"));
    // FallbackValue false hides the badge when DiffSummary is null or the path cannot resolve.
    badge.Bind(Visual.IsVisibleProperty, new Binding("DiffSummary.HasFiles") { FallbackValue = false });
    ToolTip.SetTip(badge, "Files changed vs the base branch, commits plus uncommitted work (the Review tab's count)");

    var badgeText = new TextBlock { FontSize = 10 };
    badgeText.Bind(TextBlock.TextProperty, new Binding("DiffSummary.FileCount"));
    badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextSecondaryBrush"));
    badge.Child = badgeText;
    content.Children.Add(badge);

    var close = new Button
    {
      VerticalAlignment = VerticalAlignment.Center,
      Content = new LucideIcon
      {
        Kind = LucideIconKind.X,
        Size = 12,
      },
    };
    close.Classes.Add("tab-close");
    // The close button shows only when the tab's CanClose is true and runs the tab's own
    // CloseCommand.
    close.Bind(Visual.IsVisibleProperty, new Binding("CanClose"));
    close.Bind(Button.CommandProperty, new Binding("CloseCommand"));
    ToolTip.SetTip(close, "Close tab");
    AutomationProperties.SetName(close, "Close tab");
    content.Children.Add(close);

    return tab;
  }
}

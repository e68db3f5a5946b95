// Inspector input row: an editable text box with a suggest button that opens
// a flyout of replacement options for the value.
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
  private WorkflowControlState? _state;
  public WorkflowInspectorView()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Ignores clicks that do not come from a button whose data context is a suggestion option.
  /// Otherwise it queues Refresh on the UI thread, so Refresh runs after the current click handling
  /// has finished rather than inside it.
  /// </summary>
  private void OnSuggestionClick(object? sender, RoutedEventArgs e)
  {
    if (sender is not Button { DataContext: WorkflowInspectorOptionViewModel option })
    {
      return;
    }

    Dispatcher.UIThread.Post(Refresh);
  }

  /// <summary>
  /// Keeps the editor text in step whenever this control's own StagedContext property changes.
  /// </summary>
  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    if (change.Property == StagedContextProperty)
    {
      UpdateEditorText();
    }
  }

  /// <summary>
  /// Moves the property-change subscription from the old state object to the new one, then updates
  /// the editor text even when the new state is null.
  /// </summary>
  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    var state = ResolveState();

    // Detaches only from a previous state that is a different object, so keeping the same state
    // leaves its handler in place.
    if (_state is not null && !ReferenceEquals(_state, state))
    {
      _state.PropertyChanged -= State_OnPropertyChanged;
    }

    _state = state;

    if (state is not null)
    {
      // Removing the handler before adding it means setting the same state again never attaches
      // the handler twice.
      state.PropertyChanged -= State_OnPropertyChanged;
      state.PropertyChanged += State_OnPropertyChanged;
    }

    UpdateEditorText();
  }

  public void Refresh()
  {
    UpdateStagedContext();
  }

  private WorkflowControlState? ResolveState()
  {
    return DataContext as WorkflowControlState;
  }

  /// <summary>
  /// Returns null when no MarkdownEditor is registered in the default service container.
  /// </summary>
  private MarkdownEditor? ResolveEditor()
  {
    return Ioc.Default.GetService<MarkdownEditor>();
  }

  /// <summary>
  /// Reacts only to StagedContext changes and ignores every other property of the state.
  /// </summary>
  private void State_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(WorkflowControlState.StagedContext))
    {
      UpdateStagedContext();
    }
  }

  /// <summary>
  /// Bindings here resolve against the inherited DataContext of each inspector row. The suggest
  /// button sits inside the text box's right edge and is visible only while HasSuggestions is true.
  /// Clicking it opens the flyout.
  /// </summary>
  private Control BuildInputBox()
  {
    var input = new TextBox();
    input.Classes.Add("workflow-inspector-input");
    input.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
    input.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
    input.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
    input.Bind(AutomationProperties.NameProperty, new Binding("Label"));
    input.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

    var suggestButton = new Button();
    input.InnerRightContent = suggestButton;
    suggestButton.Classes.Add("workflow-inspector-suggest");
    suggestButton.Bind(Visual.IsVisibleProperty, new Binding("HasSuggestions"));
    ToolTip.SetTip(suggestButton, "Suggestions");
    AutomationProperties.SetName(suggestButton, "Suggestions");
    // For example, an AutomationId of "name" gives the button "name-suggestions".
    suggestButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId") { StringFormat = "{0}-suggestions" });

    // Each suggestion item gets a new row from BuildSuggestionRow, laid out at a fixed width of
    // 280.
    var suggestions = new ItemsControl
    {
      Width = 280,
      ItemTemplate = new FuncDataTemplate<WorkflowInspectorOptionViewModel>((_, _) => BuildSuggestionRow()),
    };
    suggestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Suggestions"));

    // The list scrolls vertically once it is taller than 300. Horizontal scrolling is disabled, so
    // the wrapped labels stay within the 280 width.
    var flyout = new Flyout
    {
      Placement = PlacementMode.BottomEdgeAlignedRight,
      Content = new ScrollViewer
      {
        MaxHeight = 300,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Content = suggestions,
      },
    };
    flyout.FlyoutPresenterClasses.Add("menu");
    suggestButton.Flyout = flyout;

    suggestButton.Content = new LucideIcon
    {
      Kind = LucideIconKind.ChevronDown,
      Size = 12,
    };

    return input;
  }

  private Control BuildSuggestionRow()
  {
    var row = new Button();
    row.Classes.Add("menu-row");
    // A click both runs the option's SelectCommand and raises OnSuggestionClick.
    row.Bind(Button.CommandProperty, new Binding("SelectCommand"));
    row.Click += OnSuggestionClick;
    row.Bind(AutomationProperties.NameProperty, new Binding("Label"));
    row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

    var detail = new TextBlock
    {
      FontSize = 11,
      Margin = new Thickness(10, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center,
    };
    // The detail text is added first and docked right, so the label, added last, fills the space
    // that remains.
    DockPanel.SetDock(detail, Dock.Right);
    detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
    detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
    // The monospace font is applied only when the resource resolves to a FontFamily; otherwise the
    // inherited font is kept.
    if (this.TryFindResource("MonoFontFamily", out var monoFont) && monoFont is FontFamily fontFamily)
    {
      detail.FontFamily = fontFamily;
    }
    // The foreground follows the resource through an observable, so the brush updates when the
    // resource changes.
    detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextFaintBrush"));

    var label = new TextBlock
    {
      FontSize = 12,
      TextWrapping = TextWrapping.Wrap,
    };
    label.Classes.Add("menu-row-label");
    label.Bind(TextBlock.TextProperty, new Binding("Label"));

    var panel = new DockPanel();
    panel.Children.Add(detail);
    panel.Children.Add(label);
    row.Content = panel;

    return row;
  }
}

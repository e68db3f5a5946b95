using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;
using System.ComponentModel;
using System.Linq;
using AvaloniaLayout = Avalonia.Layout;

namespace Zensavex.App.Views;

/// <summary>
/// The save/revert edit actions for a settings draft group. The buttons run the group's
/// revert and save commands, the fields row holds its inputs, and a status line reports
/// the validation message or, while the group is dirty and valid, the hint.
/// <c>Enter</c> commits and <c>Escape</c> reverts, both inside this view and on any input
/// element that has the attached <c>DraftGroup</c> property set.
///
/// <para>
/// When the action buttons lose focus, focus is returned once it has been dropped: it stays
/// where it is if the focused element is still visible and enabled, and otherwise moves to
/// the first focusable, visible and enabled element among the fields.
/// </para>
/// </summary>
public partial class SettingsEditActionsView : UserControl
{
  public static readonly StyledProperty<SettingsDraftGroup?> GroupProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, SettingsDraftGroup?>(nameof(Group));

  public static readonly StyledProperty<object?> FieldsProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, object?>(nameof(Fields));

  public static readonly StyledProperty<string?> HintProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, string?>(nameof(Hint));

  public static readonly StyledProperty<string?> SaveLabelProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, string?>(nameof(SaveLabel), DefaultSaveLabel);

  public static readonly StyledProperty<WrapPanelItemsAlignment> ItemsAlignmentProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, WrapPanelItemsAlignment>(
      nameof(ItemsAlignment));

  public static readonly StyledProperty<string?> GroupLabelProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, string?>(nameof(GroupLabel));

  public static readonly StyledProperty<HorizontalAlignment> LinesAlignmentProperty =
    AvaloniaProperty.Register<SettingsEditActionsView, HorizontalAlignment>(nameof(LinesAlignment));

  /// <summary>
  /// Also compared against SaveLabel to tell whether the Save button still carries its default
  /// text.
  /// </summary>
  private const string DefaultSaveLabel = "Save";

  // lets an input outside this view commit and revert the draft group with Enter and Escape.
  public static readonly AttachedProperty<SettingsDraftGroup?> DraftGroupProperty =
    AvaloniaProperty.RegisterAttached<SettingsEditActionsView, InputElement, SettingsDraftGroup?>(
      "DraftGroup");

  // hoisted for a stable add/remove pair.
  private static readonly EventHandler<KeyEventArgs> AttachedKeyDown = OnAttachedKeyDown;

  private SettingsDraftGroup? _observed;
  private bool _returnFocus;

  static SettingsEditActionsView()
    => DraftGroupProperty.Changed.AddClassHandler<InputElement>(OnDraftGroupChanged);

  public SettingsEditActionsView()
  {
    InitializeComponent();

    // Tunnel routing lets this view see Enter and Escape before a child input such as a text box
    // consumes them.
    AddHandler(KeyDownEvent, (_, e) => HandleKey(Group, e), RoutingStrategies.Tunnel);

    // a commit may take focus away from the action buttons; it is returned once dropped.
    Actions.LostFocus += (_, _) =>
    {
      _returnFocus = true;
      // LostFocus fires before the new focus target is settled, so the check is posted to run
      // after focus has landed somewhere.
      Dispatcher.UIThread.Post(ReturnDroppedFocus);
    };
  }

  public SettingsDraftGroup? Group
  {
    get => GetValue(GroupProperty);
    set => SetValue(GroupProperty, value);
  }

  public object? Fields
  {
    get => GetValue(FieldsProperty);
    set => SetValue(FieldsProperty, value);
  }

  public string? Hint
  {
    get => GetValue(HintProperty);
    set => SetValue(HintProperty, value);
  }

  public string? SaveLabel
  {
    get => GetValue(SaveLabelProperty);
    set => SetValue(SaveLabelProperty, value);
  }

  public WrapPanelItemsAlignment ItemsAlignment
  {
    get => GetValue(ItemsAlignmentProperty);
    set => SetValue(ItemsAlignmentProperty, value);
  }

  public string? GroupLabel
  {
    get => GetValue(GroupLabelProperty);
    set => SetValue(GroupLabelProperty, value);
  }

  public HorizontalAlignment LinesAlignment
  {
    get => GetValue(LinesAlignmentProperty);
    set => SetValue(LinesAlignmentProperty, value);
  }

  public static SettingsDraftGroup? GetDraftGroup(InputElement element)
    => element.GetValue(DraftGroupProperty);

  public static void SetDraftGroup(InputElement element, SettingsDraftGroup? value)
    => element.SetValue(DraftGroupProperty, value);

  // handled from both paths: the panel's own tunnel and an attached element below.
  internal static bool HandleKey(SettingsDraftGroup? group, KeyEventArgs e)
  {
    // Any modifier, such as Shift+Enter, passes through untouched, as does a key another handler
    // already took.
    if (group is null || e.Handled || e.KeyModifiers != KeyModifiers.None)
      return false;

    var handled = e.Key switch
    {
      Key.Enter => group.HandleEnter(),
      Key.Escape => group.HandleEscape(),
      _ => false,
    };

    // A key is marked handled only when the group acted on it, so an unused Enter or Escape still
    // reaches enclosing handlers such as a dialog.
    if (handled)
      e.Handled = true;

    return handled;
  }

  // tunnels to the outermost handlers first, so an attached client's keys land in it
  // before an enclosing dialog's bubble handlers see the Enter or Escape.
  private static void OnDraftGroupChanged(InputElement element, AvaloniaPropertyChangedEventArgs change)
  {
    // removing is a no-op where it was never added.
    element.RemoveHandler(KeyDownEvent, AttachedKeyDown);
    // Clearing the attached value to null leaves the handler removed.
    if (change.NewValue is SettingsDraftGroup)
      element.AddHandler(KeyDownEvent, AttachedKeyDown, RoutingStrategies.Tunnel);
  }

  private static void OnAttachedKeyDown(object? sender, KeyEventArgs e)
  {
    if (sender is InputElement input)
      HandleKey(GetDraftGroup(input), e);
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    if (change.Property == GroupProperty)
    {
      // Subscribing only while attached keeps a detached view from being held alive by the group's
      // PropertyChanged; OnAttachedToVisualTree subscribes later.
      if (VisualRoot is not null)
        Observe(Group);

      UpdateHint();
    }
    else if (change.Property == HintProperty)
      UpdateHint();
    else if (change.Property == GroupLabelProperty || change.Property == SaveLabelProperty)
      UpdateNames();
    else if (change.Property == LinesAlignmentProperty)
      UpdateLinesAlignment();
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    Observe(Group);
    UpdateHint();
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);
    // Dropping the subscription on detach pairs with the one made on attach.
    Observe(null);
  }

  private void Observe(SettingsDraftGroup? group)
  {
    // Setting the same group again must not add a second handler.
    if (ReferenceEquals(_observed, group))
      return;

    if (_observed is not null)
      _observed.PropertyChanged -= OnGroupChanged;

    _observed = group;

    if (group is not null)
      group.PropertyChanged += OnGroupChanged;
  }

  private void OnGroupChanged(object? sender, PropertyChangedEventArgs change)
  {
    // Only these two properties affect whether the hint is shown.
    if (change.PropertyName is nameof(SettingsDraftGroup.IsDirty)
      or nameof(SettingsDraftGroup.IsInvalid))
      UpdateHint();

    // A save may hide the action row (it shows only while dirty) or disable controls only after it
    // finishes, so each IsSaving change retries a focus return that is still pending.
    if (_returnFocus && change.PropertyName == nameof(SettingsDraftGroup.IsSaving))
      Dispatcher.UIThread.Post(ReturnDroppedFocus);
  }

  // queued rather than run in the handler that noticed the change. Focus that still sits
  // on a visible, enabled element stays there; otherwise it falls to the first editable
  // field of the group.
  private void ReturnDroppedFocus()
  {
    // The flag is cleared only once focus is known to rest somewhere usable; a view with no top
    // level leaves it pending.
    if (!_returnFocus || TopLevel.GetTopLevel(this)?.FocusManager is not { } manager)
      return;

    // Focus that already sits on a visible, enabled element elsewhere is respected rather than
    // pulled back into the fields.
    if (manager.GetFocusedElement() is Visual focused
      && focused.IsEffectivelyVisible
      && focused is InputElement { IsEffectivelyEnabled: true })
    {
      _returnFocus = false;
      return;
    }

    var first = FieldsPresenter.GetVisualDescendants().OfType<InputElement>()
      .FirstOrDefault(input => input.Focusable && input.IsEffectivelyVisible
                               && input.IsEffectivelyEnabled);

    // With no editable field yet, _returnFocus stays set so a later IsSaving change can try again.
    if (first is null)
      return;

    _returnFocus = false;
    first.Focus();
  }

  /// <summary>
  /// The hint shows only with a group that is dirty and valid and a non-empty Hint; with no group
  /// it stays hidden.
  /// </summary>
  private void UpdateHint()
    => HintLine.IsVisible = Group is { IsDirty: true, IsInvalid: false }
                            && !string.IsNullOrEmpty(Hint);

  // names the buttons for assistive technology after the group they act on.
  private void UpdateNames()
  {
    // A label that is empty or only whitespace counts as absent, leaving both buttons with their
    // default automation names.
    if ((GroupLabel?.Trim() is not { Length: > 0 } label))
    {
      RevertButton.ClearValue(AutomationProperties.NameProperty);
      SaveButton.ClearValue(AutomationProperties.NameProperty);
      return;
    }

    AutomationProperties.SetName(RevertButton, $"Revert {label}");

    // a custom action label names its own target.
    if (string.Equals(SaveLabel, DefaultSaveLabel, StringComparison.Ordinal))
      AutomationProperties.SetName(SaveButton, $"Save {label}");
    else
      SaveButton.ClearValue(AutomationProperties.NameProperty);
  }

  // Stretch clears the local value so the lines fall back to their styled alignment.
  private void UpdateLinesAlignment()
  {
    foreach (var line in new Layoutable[] { ValidationLine, HintLine })
    {
      // Any other alignment is set as a local value on both lines.
      if (LinesAlignment == HorizontalAlignment.Stretch)
        line.ClearValue(AvaloniaLayout.Layoutable.HorizontalAlignmentProperty);
      else
        line.HorizontalAlignment = LinesAlignment;
    }
  }
}

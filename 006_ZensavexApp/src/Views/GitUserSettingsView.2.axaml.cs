/*
 * Builds the Git commit settings view entirely in code: a "Commits" header with a repository scope
 * chip, then a card with five rows for name, email, commit signing, signing format and signing
 * key. Local helper functions create the controls, register them by name in one NameScope and bind
 * their properties to paths on the view's DataContext. Each row holds both a global editor and a
 * repository editor, and the IsGlobalScope and IsRepoScope bindings decide which one shows, so a
 * change of scope toggles visibility and does not rebuild anything. The finished tree becomes the
 * view's Content, and the name scope is attached and completed after that.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class GitUserSettingsView : UserControl
    {
        /// <summary>
        /// Static builder that fills the given view; every binding created here has a path but no
        /// source, so it resolves against the DataContext each control inherits from the view.
        /// </summary>
        private static void BuildLayout(GitUserSettingsView view)
        {
            // This one scope collects every control passed through Named, and it is attached to
            // the view at the end so those controls can be found by name.
            var nameScope = new NameScope();

            // Sets the name and registers the control under it, then returns the same control so
            // calls can be nested inline. Each name used in this method is distinct, which keeps
            // the registrations in the scope unambiguous.
            T Named<T>(T control, string name) where T : StyledElement
            {
                control.Name = name;
                nameScope.Register(name, control);
                return control;
            }

            // The path may start with "!" to negate the bound value, as in
            // "!SignCommitsGroup.IsSaving", which turns "is saving" into "is enabled".
            void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
            {
                target.Bind(property, new Binding(path));
            }

            StackPanel Stack(params Control[] children)
            {
                var panel = new StackPanel();
                panel.Children.AddRange(children);
                return panel;
            }

            // Hides the panel and all of its children together, which is how each scope's editor
            // group is switched on and off.
            StackPanel VisibleWhen(string visiblePath, params Control[] children)
            {
                var panel = Stack(children);
                BindPath(panel, Visual.IsVisibleProperty, visiblePath);
                return panel;
            }

            TextBlock Text(string text, params string[] classes)
            {
                var block = new TextBlock { Text = text };
                block.Classes.AddRange(classes);
                return block;
            }

            TextBlock BoundText(string textPath)
            {
                var block = new TextBlock();
                BindPath(block, TextBlock.TextProperty, textPath);
                return block;
            }

            T WithAutomationName<T>(T control, string automationName) where T : Control
            {
                AutomationProperties.SetName(control, automationName);
                return control;
            }

            // The path becomes the DataContext of the save state view, so it decides which object
            // that view reads. The name and email rows pass a group's SaveState member, while the
            // signing rows pass the group object itself.
            SettingsSaveStateView SaveState(string dataContextPath)
            {
                var state = new SettingsSaveStateView { Margin = new Thickness(0, 6, 0, 0) };
                BindPath(state, StyledElement.DataContextProperty, dataContextPath);
                return state;
            }

            // Wraps exactly one TextBox as Fields and binds Group to the given path. The
            // groupLabel is fixed text, while the group object comes from the DataContext.
            SettingsEditActionsView EditActions(string groupPath, string groupLabel, TextBox field)
            {
                var actions = new SettingsEditActionsView
                {
                    ItemsAlignment = WrapPanelItemsAlignment.End,
                    GroupLabel = groupLabel,
                    Fields = field
                };
                BindPath(actions, SettingsEditActionsView.GroupProperty, groupPath);
                return actions;
            }

            // The 280 width matches the fixed editor column in SettingRow, so text fields fill
            // that column.
            TextBox Field(string name, string textPath)
            {
                var box = Named(new TextBox { Width = 280 }, name);
                box.Classes.Add("field");
                BindPath(box, TextBox.TextProperty, textPath);
                return box;
            }

            // Takes the font from the MonoFontFamily resource through an observable, so the font
            // follows that resource if it changes after the control is created.
            TextBox KeyField(string name, string textPath)
            {
                var box = Field(name, textPath);
                box.Bind(TemplatedControl.FontFamilyProperty, box.GetResourceObservable("MonoFontFamily"));
                box.FontSize = 12;
                return box;
            }

            // The command comes from the DataContext, and the automation name gives screen readers
            // a label that is more specific than the visible "Reset to global".
            Button ResetButton(string commandPath, string automationName)
            {
                var button = new Button { Content = "Reset to global" };
                button.Classes.Add("link");
                button.Classes.Add("strong");
                BindPath(button, Button.CommandProperty, commandPath);
                return WithAutomationName(button, automationName);
            }

            // Lays out the given values first, then a "·" separator, then the reset button. For
            // the name row this gives the NameOverrideHint text, "·" and "Reset to global". The
            // whole strip is visible only while visiblePath is true.
            StackPanel OverrideHint(string visiblePath, string commandPath, string automationName, params Control[] values)
            {
                var hint = VisibleWhen(visiblePath, values);
                hint.Children.Add(new TextBlock { Text = "·" });
                hint.Children.Add(ResetButton(commandPath, automationName));
                hint.Classes.Add("git-hint");
                return hint;
            }

            // The ComboBox reads its items from optionPath.Options and its selection from
            // optionPath.SelectedOption, and it is disabled while the group is saving. The lock
            // goes on a wrapping Panel because a second IsEnabled binding on the ComboBox would
            // replace the first. A disabled parent also disables its child, so the list is usable
            // only when it is neither saving nor locked.
            Panel LocalOptionList(string name, string optionPath, string groupPath, string automationNamePath)
            {
                var list = Named(new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemTemplate = GitSettingsView.OptionTemplate
                }, name);
                list.Classes.Add("field");
                BindPath(list, ItemsControl.ItemsSourceProperty, optionPath + ".Options");
                BindPath(list, SelectingItemsControl.SelectedItemProperty, optionPath + ".SelectedOption");
                BindPath(list, InputElement.IsEnabledProperty, "!" + groupPath + ".IsSaving");
                BindPath(list, AutomationProperties.NameProperty, automationNamePath);

                var holder = new Panel { Children = { list } };
                BindPath(holder, InputElement.IsEnabledProperty, "!" + optionPath + ".IsLocked");
                return holder;
            }

            // Shows the option's LockedReason text only while that option's IsLocked is true,
            // which matches the condition that disables the list above.
            TextBlock LockedHint(string optionPath)
            {
                var hint = new TextBlock { Margin = new Thickness(0, 5, 0, 0) };
                hint.Classes.Add("field-hint");
                BindPath(hint, TextBlock.TextProperty, optionPath + ".LockedReason");
                BindPath(hint, Visual.IsVisibleProperty, optionPath + ".IsLocked");
                return hint;
            }

            // These RadioButtons have no group name, so Avalonia groups them by their shared
            // parent and checking one unchecks the other. The automation name reuses the visible
            // label.
            RadioButton Segment(string name, string checkedPath, string label)
            {
                var segment = Named(new RadioButton
                {
                    Padding = new Thickness(12, 0, 12, 0),
                    Content = new TextBlock { Text = label, FontSize = 12 }
                }, name);
                segment.Classes.Add("segment");
                segment.Classes.Add("git-segment");
                BindPath(segment, ToggleButton.IsCheckedProperty, checkedPath);
                return WithAutomationName(segment, label);
            }

            // The label takes the remaining width in column 0 and the editor sits in the fixed 280
            // column. Column placement, not child order, decides where each one appears.
            Border SettingRow(string name, Control editor, Control label)
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,280") };
                grid.Classes.Add("git-row");
                Grid.SetColumn(editor, 1);
                Grid.SetColumn(label, 0);
                grid.Children.Add(editor);
                grid.Children.Add(label);

                var row = Named(new Border { Child = grid }, name);
                row.Classes.Add("settings-row");
                return row;
            }

            // Header with the repository scope chip
            var commitsTitle = Text("Commits", "settings-section");
            // A local Margin overrides any margin the settings-section class would apply, so the
            // title lines up with the chip.
            commitsTitle.Margin = new Thickness(0);
            commitsTitle.VerticalAlignment = VerticalAlignment.Center;

            var branchIcon = new LucideIcon
            {
                Kind = LucideIconKind.GitBranch,
                Size = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon colour follows the TextSecondaryBrush resource instead of a fixed brush.
            branchIcon.Bind(LucideIcon.ForegroundProperty, branchIcon.GetResourceObservable("TextSecondaryBrush"));

            // Long repository labels are cut at 220 pixels and end with an ellipsis.
            var repoLabel = BoundText("RepoScopeLabel");
            repoLabel.MaxWidth = 220;
            repoLabel.TextTrimming = TextTrimming.CharacterEllipsis;

            var scopeChip = new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { branchIcon, repoLabel }
                }
            };
            scopeChip.Classes.Add("scope-chip");
            // The chip appears only while the repository scope is active.
            BindPath(scopeChip, Visual.IsVisibleProperty, "IsRepoScope");

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(2, 18, 0, 8),
                Children = { commitsTitle, scopeChip }
            };

            // Name
            var localNameBox = Field("GitLocalNameBox", "LocalName");
            // The placeholder and the accessible name are both read from the DataContext because
            // they depend on what the repository setting falls back to.
            BindPath(localNameBox, TextBox.PlaceholderTextProperty, "LocalNamePlaceholder");
            BindPath(localNameBox, AutomationProperties.NameProperty, "LocalNameAutomationName");

            var nameHintValue = BoundText("NameOverrideHint");
            nameHintValue.MaxWidth = 170;

            // Both scope groups are built now and stay in the tree; only their visibility changes.
            // In repository scope an override hint also appears while a local value differs.
            var nameEditor = Stack(
                VisibleWhen("IsGlobalScope",
                    EditActions("GlobalNameGroup", "name", WithAutomationName(Field("GitGlobalNameBox", "GlobalName"), "Name")),
                    SaveState("GlobalNameGroup.SaveState")),
                VisibleWhen("IsRepoScope",
                    EditActions("LocalNameGroup", "name", localNameBox),
                    OverrideHint("HasLocalNameOverride", "ResetLocalNameCommand", "Reset the name to the global name", nameHintValue),
                    SaveState("LocalNameGroup.SaveState")));

            var nameRow = SettingRow("GitNameSetting", nameEditor,
                Stack(Text("Name", "settings-row-title"), Text("Shown as the author of your commits", "settings-row-desc")));

            // Email
            var localEmailBox = Field("GitLocalEmailBox", "LocalEmail");
            BindPath(localEmailBox, TextBox.PlaceholderTextProperty, "LocalEmailPlaceholder");
            BindPath(localEmailBox, AutomationProperties.NameProperty, "LocalEmailAutomationName");

            var emailHintValue = BoundText("EmailOverrideHint");
            emailHintValue.MaxWidth = 170;

            var emailEditor = Stack(
                VisibleWhen("IsGlobalScope",
                    EditActions("GlobalEmailGroup", "email", WithAutomationName(Field("GitGlobalEmailBox", "GlobalEmail"), "Email")),
                    SaveState("GlobalEmailGroup.SaveState")),
                VisibleWhen("IsRepoScope",
                    EditActions("LocalEmailGroup", "email", localEmailBox),
                    OverrideHint("HasLocalEmailOverride", "ResetLocalEmailCommand", "Reset the email to the global email", emailHintValue),
                    SaveState("LocalEmailGroup.SaveState")));

            var emailRow = SettingRow("GitEmailSetting", emailEditor, Text("Email", "settings-row-title", "git-row-label"));

            // Sign my commits
            var signSwitch = Named(new CheckBox { HorizontalAlignment = HorizontalAlignment.Right }, "GitSignSwitch");
            signSwitch.Classes.Add("switch");
            BindPath(signSwitch, ToggleButton.IsCheckedProperty, "SignCommits");
            // The switch cannot be toggled while its own group is saving.
            BindPath(signSwitch, InputElement.IsEnabledProperty, "!SignCommitsGroup.IsSaving");
            AutomationProperties.SetName(signSwitch, "Sign my commits");

            var signEditor = Stack(
                VisibleWhen("IsGlobalScope",
                    signSwitch,
                    SaveState("SignCommitsGroup")),
                VisibleWhen("IsRepoScope",
                    LocalOptionList("GitLocalSignList", "LocalSignOption", "LocalSignGroup", "LocalSignAutomationName"),
                    LockedHint("LocalSignOption"),
                    OverrideHint("HasLocalSignOverride", "ResetLocalSignCommand", "Reset signing to the global setting", BoundText("SignOverrideHint")),
                    SaveState("LocalSignGroup")));
            // Centres the editor vertically against the two-line label in the signing row.
            signEditor.VerticalAlignment = VerticalAlignment.Center;

            var signRow = SettingRow("GitSignCommitsSetting", signEditor,
                Stack(Text("Sign my commits", "settings-row-title"), Text("GitHub and GitLab mark signed commits as verified.", "settings-row-desc")));

            // Sign with
            var signWithSegments = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children =
                    {
                        Segment("GitSignWithGpg", "SignWithGpg", "GPG key"),
                        Segment("GitSignWithSsh", "SignWithSsh", "SSH key")
                    }
                }
            };
            // The segment pair takes its background and border from theme resources.
            signWithSegments.Classes.Add("segment-group");
            signWithSegments.Bind(Border.BackgroundProperty, signWithSegments.GetResourceObservable("InputWellBrush"));
            signWithSegments.Bind(Border.BorderBrushProperty, signWithSegments.GetResourceObservable("FieldBorderBrush"));
            // Both segments are disabled while the signing format is being saved.
            BindPath(signWithSegments, InputElement.IsEnabledProperty, "!SignWithGroup.IsSaving");
            AutomationProperties.SetName(signWithSegments, "Sign with");

            var signWithEditor = Stack(
                VisibleWhen("IsGlobalScope",
                    signWithSegments,
                    SaveState("SignWithGroup")),
                VisibleWhen("IsRepoScope",
                    LocalOptionList("GitLocalSignWithList", "LocalSignWithOption", "LocalSignWithGroup", "LocalSignWithAutomationName"),
                    LockedHint("LocalSignWithOption"),
                    OverrideHint("HasLocalSignWithOverride", "ResetLocalSignWithCommand", "Reset the signing format to the global one", BoundText("SignWithOverrideHint")),
                    SaveState("LocalSignWithGroup")));

            var signWithRow = SettingRow("GitSignWithSetting", signWithEditor, Text("Sign with", "settings-row-title", "git-row-label"));

            // Signing key
            var chooseKeyButton = Named(new Button { Content = "Choose…" }, "GitChooseSigningKeyButton");
            // The button goes in the Auto column and the path text in the star column, so the path
            // takes whatever width is left.
            Grid.SetColumn(chooseKeyButton, 1);
            chooseKeyButton.Classes.Add("outline");
            chooseKeyButton.Classes.Add("field-button");
            BindPath(chooseKeyButton, Button.CommandProperty, "ChooseSigningKeyCommand");
            AutomationProperties.SetName(chooseKeyButton, "Choose the signing key file");

            var keyPathText = Named(BoundText("SigningKeyPath"), "GitSigningKeyPath");
            // The muted class is present only while IsSigningKeyPathEmpty is true.
            keyPathText.BindClass("muted", new Binding("IsSigningKeyPathEmpty"), null);

            var keyPathBorder = new Border { Child = keyPathText };
            Grid.SetColumn(keyPathBorder, 0);
            keyPathBorder.Classes.Add("git-path");
            // The tooltip repeats the full path from the same binding as the text.
            BindPath(keyPathBorder, ToolTip.TipProperty, "SigningKeyPath");

            var keyFileGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 6,
                Children = { chooseKeyButton, keyPathBorder }
            };
            // The key file picker appears only for SSH signing, independent of scope.
            BindPath(keyFileGrid, Visual.IsVisibleProperty, "IsSshSigning");

            var globalKeyBox = KeyField("GitGlobalSigningKeyBox", "GlobalSigningKey");
            globalKeyBox.PlaceholderText = "Key id, like 3AA5C34371567BD2";
            AutomationProperties.SetName(globalKeyBox, "Signing key id");

            var globalKeyActions = EditActions("GlobalSigningKeyGroup", "signing key", globalKeyBox);
            // This group is shown only in global scope. It also sits inside the IsGpgSigning panel
            // below, so both conditions must hold. With SSH signing, both key id editors stay
            // hidden in either scope.
            BindPath(globalKeyActions, Visual.IsVisibleProperty, "IsGlobalScope");

            var localKeyBox = KeyField("GitLocalSigningKeyBox", "LocalSigningKey");
            BindPath(localKeyBox, TextBox.PlaceholderTextProperty, "LocalSigningKeyPlaceholder");
            BindPath(localKeyBox, AutomationProperties.NameProperty, "LocalSigningKeyAutomationName");

            var localKeyActions = EditActions("LocalSigningKeyGroup", "signing key", localKeyBox);
            BindPath(localKeyActions, Visual.IsVisibleProperty, "IsRepoScope");

            // Shown only when CanClearSigningKey is true, and disabled while the key file group is
            // saving.
            var clearKeyButton = Named(new Button { Content = "Clear", Margin = new Thickness(0, 5, 0, 0) }, "GitClearSigningKeyButton");
            clearKeyButton.Classes.Add("link");
            clearKeyButton.Classes.Add("strong");
            clearKeyButton.Classes.Add("git-small");
            BindPath(clearKeyButton, Button.CommandProperty, "ClearSigningKeyCommand");
            BindPath(clearKeyButton, Visual.IsVisibleProperty, "CanClearSigningKey");
            BindPath(clearKeyButton, InputElement.IsEnabledProperty, "!SigningKeyFileGroup.IsSaving");
            AutomationProperties.SetName(clearKeyButton, "Clear the signing key");

            var globalKeyValue = BoundText("GlobalSigningKeyDisplay");
            globalKeyValue.Classes.Add("git-mono");
            globalKeyValue.FontSize = 11;
            // The global key display is limited to 130 pixels so it fits beside the "Global:"
            // prefix inside the hint.
            globalKeyValue.MaxWidth = 130;

            // The holder needs IsRepoScope and the inner hint needs HasLocalSigningKeyOverride, so
            // the hint shows only when both are true.
            var keyHintHolder = new Panel
            {
                Children =
                {
                    OverrideHint("HasLocalSigningKeyOverride", "ResetLocalSigningKeyCommand", "Reset the signing key to the global key",
                        new TextBlock { Text = "Global:" }, globalKeyValue)
                }
            };
            BindPath(keyHintHolder, Visual.IsVisibleProperty, "IsRepoScope");

            // Four save state views, one for each group this row can save, each reporting its own
            // group independently.
            var keyEditor = Stack(
                keyFileGrid,
                VisibleWhen("IsGpgSigning", globalKeyActions, localKeyActions),
                clearKeyButton,
                keyHintHolder,
                SaveState("SigningKeyFileGroup"),
                SaveState("SigningKeyPathGroup"),
                SaveState("GlobalSigningKeyGroup.SaveState"),
                SaveState("LocalSigningKeyGroup.SaveState"));

            // The description text is read from the DataContext instead of being fixed text.
            var keyDescription = BoundText("SigningKeyDescription");
            keyDescription.Classes.Add("settings-row-desc");

            var signingKeyRow = SettingRow("GitSigningKeySetting", keyEditor,
                Stack(Text("Signing key", "settings-row-title"), keyDescription));

            // Card and section
            var rows = new StackPanel { Children = { nameRow, emailRow, signRow, signWithRow, signingKeyRow } };
            rows.Classes.Add("settings-rows");

            var card = new Border { Child = rows };
            card.Classes.Add("settings-card");

            var section = Named(new StackPanel { Children = { header, card } }, "GitCommitsSection");
            // The section becomes the view's content before the name scope is attached.
            view.Content = section;

            NameScope.SetNameScope(view, nameScope);
            // Complete closes the scope to further registrations, so every Named call must come
            // before this line.
            nameScope.Complete();
        }
    }
}

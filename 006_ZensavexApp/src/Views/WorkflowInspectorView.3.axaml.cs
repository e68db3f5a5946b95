/*
 * Builds the webhook part of a workflow inspector in code, as a tree of Avalonia controls. Their
 * text, visibility and commands come from string-path bindings resolved against the DataContext
 * the tree inherits. BuildWebhookSection stacks a heading, status and problem lines, and two
 * conditional buttons. Below them sit three panels: the creation form, the existing-webhook
 * controls, and the one-time secrets note. Each panel hides itself through its own boolean
 * binding, so which parts show is decided by the view model's flags, not here. Label, Secret and
 * GhostButton give repeated controls a shared style class, binding and automation id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// One workflow's inspector. Its webhook section shows the webhook's status, the form that creates one,
/// the controls of an existing one, and the secrets shown once after they are made.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// The name scope is only passed on to BuildExistingWebhook, which registers the expiry line in
    /// it. The section should be built once per scope, because Avalonia throws when a second
    /// element is registered under a name already taken.
    /// </summary>
    private static Border BuildWebhookSection(INameScope nameScope)
    {
        var heading = new TextBlock { Text = "WEBHOOK" };
        heading.Classes.Add("workflow-inspector-heading");

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("workflow-inspector-help");
        // Binding paths are plain strings checked only at run time, so renaming a view-model
        // property means changing the matching path here.
        status.Bind(TextBlock.TextProperty, new Binding("WebhookStatus"));
        AutomationProperties.SetAutomationId(status, "WorkflowWebhookStatus");

        var problem = new TextBlock { TextWrapping = TextWrapping.Wrap };
        problem.Classes.Add("workflow-inspector-error");
        problem.Bind(TextBlock.TextProperty, new Binding("WebhookProblem"));
        // Visibility is bound separately from the text, so the error line takes no space when
        // HasWebhookProblem is false.
        problem.Bind(Visual.IsVisibleProperty, new Binding("HasWebhookProblem"));
        AutomationProperties.SetAutomationId(problem, "WorkflowWebhookProblem");

        // GhostButton binds only the command and automation id; this button's visibility and
        // accessible name are added after it returns.
        var setUpDeviceKey = GhostButton("WorkflowWebhookSetUpDeviceKey", "SetUpDeviceKeyCommand", new TextBlock { Text = "Set up device key" });
        setUpDeviceKey.HorizontalAlignment = HorizontalAlignment.Left;
        setUpDeviceKey.Bind(Visual.IsVisibleProperty, new Binding("NeedsDeviceKey"));
        AutomationProperties.SetName(setUpDeviceKey, "Set up device key");

        var checkForUpdatesText = new TextBlock();
        // The label is bound rather than fixed, and the same path feeds the accessible name, so
        // screen readers hear the text that is shown.
        checkForUpdatesText.Bind(TextBlock.TextProperty, new Binding("CheckForWebhookUpdatesLabel"));
        var checkForUpdates = GhostButton("WorkflowWebhookCheckForUpdates", "CheckForWebhookUpdatesCommand", checkForUpdatesText);
        checkForUpdates.HorizontalAlignment = HorizontalAlignment.Left;
        checkForUpdates.Bind(Visual.IsVisibleProperty, new Binding("CanCheckForWebhookUpdates"));
        checkForUpdates.Bind(AutomationProperties.NameProperty, new Binding("CheckForWebhookUpdatesLabel"));

        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(heading);
        section.Children.Add(status);
        section.Children.Add(problem);
        section.Children.Add(setUpDeviceKey);
        section.Children.Add(checkForUpdates);
        // The three panels below carry their own visibility bindings. Their order here is their
        // vertical order, and more than one can show if the view model's flags allow it.
        section.Children.Add(BuildCreateForm());
        section.Children.Add(BuildExistingWebhook(nameScope));
        section.Children.Add(BuildNewSecrets());

        var border = new Border { Child = section };
        border.Classes.Add("workflow-inspector-section");
        AutomationProperties.SetAutomationId(border, "WorkflowWebhook");
        return border;
    }

    private static StackPanel BuildCreateForm()
    {
        // The FuncDataTemplate applies to WorkflowWebhookTarget items, and BuildWebhookTargetItem
        // builds each row from the item scope.
        var target = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<WorkflowWebhookTarget>((_, scope) => BuildWebhookTargetItem(scope)),
        };
        target.Classes.Add("workflow-inspector-input");
        target.Bind(ItemsControl.ItemsSourceProperty, new Binding("WebhookTargets"));
        // SelectedItem binds two-way by default, so picking a target writes SelectedWebhookTarget
        // back to the view model.
        target.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedWebhookTarget"));
        AutomationProperties.SetAutomationId(target, "WorkflowWebhookTarget");

        // "main" is only a placeholder shown while the box is empty; it is never written into
        // WebhookBaseBranch.
        var baseBranch = new TextBox { PlaceholderText = "main" };
        baseBranch.Classes.Add("workflow-inspector-input");
        baseBranch.Bind(TextBox.TextProperty, new Binding("WebhookBaseBranch"));
        AutomationProperties.SetAutomationId(baseBranch, "WorkflowWebhookBaseBranch");

        var draft = new CheckBox { Content = "Open them as drafts" };
        draft.Bind(CheckBox.IsCheckedProperty, new Binding("WebhookOpensDrafts"));
        AutomationProperties.SetAutomationId(draft, "WorkflowWebhookDraft");

        var fullAccess = new CheckBox { Content = "Let its agents run with full access" };
        fullAccess.Bind(CheckBox.IsCheckedProperty, new Binding("WebhookFullAccess"));
        AutomationProperties.SetAutomationId(fullAccess, "WorkflowWebhookFullAccess");

        var fullAccessWarning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        fullAccessWarning.Classes.Add("workflow-inspector-error");
        fullAccessWarning.Classes.Add("warn");
        fullAccessWarning.Bind(TextBlock.TextProperty, new Binding("WebhookFullAccessWarning"));
        // The warning uses the same WebhookFullAccess path as the checkbox above, so it appears as
        // soon as the box is ticked and hides when it is cleared.
        fullAccessWarning.Bind(Visual.IsVisibleProperty, new Binding("WebhookFullAccess"));
        AutomationProperties.SetAutomationId(fullAccessWarning, "WorkflowWebhookFullAccessWarning");

        // The button is built inline instead of with GhostButton because it takes the accent style
        // and an explicit accessible name.
        var create = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { Text = "Create webhook" },
        };
        create.Classes.Add("accent");
        create.Bind(Button.CommandProperty, new Binding("CreateWebhookCommand"));
        AutomationProperties.SetName(create, "Create webhook");
        AutomationProperties.SetAutomationId(create, "WorkflowWebhookCreate");

        var form = new StackPanel { Spacing = 8 };
        // The whole form, including the create button, is hidden unless CanCreateWebhook is true.
        form.Bind(Visual.IsVisibleProperty, new Binding("CanCreateWebhook"));
        form.Children.Add(Label("Pull requests go to"));
        form.Children.Add(target);
        form.Children.Add(Label("Into the branch"));
        form.Children.Add(baseBranch);
        form.Children.Add(draft);
        form.Children.Add(fullAccess);
        form.Children.Add(fullAccessWarning);
        form.Children.Add(create);
        return form;
    }

    private static StackPanel BuildExistingWebhook(INameScope nameScope)
    {
        var url = new TextBlock { TextWrapping = TextWrapping.Wrap };
        url.Classes.Add("workflow-inspector-other-keys");
        url.Bind(TextBlock.TextProperty, new Binding("WebhookUrl"));
        AutomationProperties.SetAutomationId(url, "WorkflowWebhookUrl");

        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary.Classes.Add("workflow-inspector-help");
        summary.Bind(TextBlock.TextProperty, new Binding("WebhookSummary"));

        // The name is set on the control and also registered in the caller's scope, so the line
        // can be found by name from that scope.
        var expired = new TextBlock { Name = "WorkflowWebhookExpired", TextWrapping = TextWrapping.Wrap };
        nameScope.Register("WorkflowWebhookExpired", expired);
        expired.Classes.Add("workflow-inspector-help");
        expired.Bind(TextBlock.TextProperty, new Binding("WebhookExpiry"));
        // Visibility follows whether WebhookExpiry is null, not whether it is empty.
        expired.Bind(Visual.IsVisibleProperty, new Binding("WebhookExpiry") { Converter = ObjectConverters.IsNotNull });
        // The foreground comes from the WarningTextBrush resource as an observable, so it follows
        // the resource once the control is attached and if the resource changes later.
        expired.Bind(TextBlock.ForegroundProperty, expired.GetResourceObservable("WarningTextBrush"));

        var pauseText = new TextBlock();
        pauseText.Bind(TextBlock.TextProperty, new Binding("WebhookPauseLabel"));

        var deleteContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        deleteContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.Trash2,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        deleteContent.Children.Add(new TextBlock { Text = "Delete", VerticalAlignment = VerticalAlignment.Center });

        // The delete button uses the outline and danger styles instead of the ghost style. It
        // carries no confirmation of its own; DeleteWebhookCommand receives the click directly.
        var delete = new Button { Content = deleteContent };
        delete.Classes.Add("outline");
        delete.Classes.Add("danger-soft");
        delete.Classes.Add("workflow-inspector-button");
        delete.Bind(Button.CommandProperty, new Binding("DeleteWebhookCommand"));
        AutomationProperties.SetName(delete, "Delete the webhook");
        AutomationProperties.SetAutomationId(delete, "WorkflowWebhookDelete");

        // A WrapPanel moves the five actions onto further rows when the inspector is too narrow to
        // hold them in one.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        actions.Children.Add(GhostButton("WorkflowWebhookCopyUrl", "CopyWebhookUrlCommand", new TextBlock { Text = "Copy URL" }));
        actions.Children.Add(GhostButton("WorkflowWebhookRotateSigning", "RotateWebhookSigningSecretCommand", new TextBlock { Text = "Rotate secret" }));
        actions.Children.Add(GhostButton("WorkflowWebhookRotateCallback", "RotateWebhookCallbackSecretCommand", new TextBlock { Text = "Rotate callback secret" }));
        // One button both pauses and resumes; only its bound label changes with the webhook's
        // state.
        actions.Children.Add(GhostButton("WorkflowWebhookPause", "ToggleWebhookPausedCommand", pauseText));
        actions.Children.Add(delete);

        var existing = new StackPanel { Spacing = 8 };
        // All of the URL, summary, expiry and action controls show only while HasWebhook is true.
        existing.Bind(Visual.IsVisibleProperty, new Binding("HasWebhook"));
        existing.Children.Add(url);
        existing.Children.Add(summary);
        existing.Children.Add(expired);
        existing.Children.Add(actions);
        return existing;
    }

    private static Border BuildNewSecrets()
    {
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        note.Classes.Add("workflow-inspector-note-text");
        note.Bind(TextBlock.TextProperty, new Binding("WebhookSecretsNote"));

        var signingLabel = Label("Signing secret (for the sender)");
        // The signing label, secret text and copy button each bind to HasSigningSecret, so the
        // three appear and disappear together.
        signingLabel.Bind(Visual.IsVisibleProperty, new Binding("HasSigningSecret"));

        // The text path goes through NewWebhookSecrets, so the shown value follows that object.
        // Visibility is bound independently to HasSigningSecret.
        var signingSecret = Secret("NewWebhookSecrets.SigningSecret", "HasSigningSecret", "WorkflowWebhookSigningSecret");

        var copySigning = GhostButton("WorkflowWebhookCopySigning", "CopyWebhookSigningSecretCommand", new TextBlock { Text = "Copy signing secret" });
        copySigning.Bind(Visual.IsVisibleProperty, new Binding("HasSigningSecret"));

        var callbackLabel = Label("Callback secret (checks Zensavex's answers)");
        // The callback label, secret and copy button all share the HasCallbackSecret flag, in the
        // same way as the signing trio.
        callbackLabel.Bind(Visual.IsVisibleProperty, new Binding("HasCallbackSecret"));

        var callbackSecret = Secret("NewWebhookSecrets.CallbackSecret", "HasCallbackSecret", "WorkflowWebhookCallbackSecret");

        var copyCallback = GhostButton("WorkflowWebhookCopyCallback", "CopyWebhookCallbackSecretCommand", new TextBlock { Text = "Copy callback secret" });
        copyCallback.Bind(Visual.IsVisibleProperty, new Binding("HasCallbackSecret"));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(note);
        // This repeats the Copy URL action from the existing-webhook panel, so the URL can be
        // copied next to the secrets it pairs with.
        content.Children.Add(GhostButton("WorkflowWebhookSecretsCopyUrl", "CopyWebhookUrlCommand", new TextBlock { Text = "Copy URL" }));
        content.Children.Add(signingLabel);
        content.Children.Add(signingSecret);
        content.Children.Add(copySigning);
        content.Children.Add(callbackLabel);
        content.Children.Add(callbackSecret);
        content.Children.Add(copyCallback);
        // This button only runs DismissWebhookSecretsCommand. The panel hides only when that
        // command leaves HasNewWebhookSecrets false.
        content.Children.Add(GhostButton("WorkflowWebhookSecretsDone", "DismissWebhookSecretsCommand", new TextBlock { Text = "I have saved them" }));

        var secrets = new Border { Child = content };
        secrets.Classes.Add("workflow-inspector-note");
        // The note shows whenever HasNewWebhookSecrets is true, independently of the form and the
        // existing-webhook panel.
        secrets.Bind(Visual.IsVisibleProperty, new Binding("HasNewWebhookSecrets"));
        AutomationProperties.SetAutomationId(secrets, "WorkflowWebhookSecrets");
        return secrets;
    }

    /// <summary>
    /// Gives every field caption the same style class. Callers that need conditional captions bind
    /// IsVisible on the returned block.
    /// </summary>
    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("workflow-inspector-label");
        return label;
    }

    /// <summary>
    /// SelectableTextBlock lets the user select and copy a secret by hand as well as through the
    /// copy buttons. Binding TextBlock.TextProperty works because it derives from TextBlock.
    /// </summary>
    private static SelectableTextBlock Secret(string textPath, string visiblePath, string automationId)
    {
        var secret = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        secret.Classes.Add("workflow-inspector-other-keys");
        secret.Bind(TextBlock.TextProperty, new Binding(textPath));
        secret.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        AutomationProperties.SetAutomationId(secret, automationId);
        return secret;
    }

    /// <summary>
    /// Applies the ghost style, binds the command by path and sets the automation id. It binds no
    /// visibility, so callers bind IsVisible themselves where a button is conditional.
    /// </summary>
    private static Button GhostButton(string automationId, string commandPath, Control content)
    {
        var button = new Button { Content = content };
        button.Classes.Add("workflow-inspector-ghost");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }
}

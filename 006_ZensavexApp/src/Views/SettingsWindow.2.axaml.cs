using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;
using Zensavex.Application.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Names starting with this prefix point to an account row, and the rest of the name is passed
    /// on, so "account:abc" looks up row "abc".
    /// </summary>
    private const string AccountPrefix = "account:";

    /// <summary>
    /// Each factory builds a new control on every call, one for each settings section.
    /// </summary>
    private static readonly IReadOnlyList<Func<Control>> SectionViewFactories = new Func<Control>[]
    {
        () => new GeneralSettingsView(),
        () => new NotificationsSettingsView(),
        () => new AgentsSettingsView(),
        () => new WorkspacePreferencesSettingsView(),
        () => new GitSettingsView(),
        () => new IntegrationsSettingsView(),
        () => new AutomationSettingsView(),
        () => new ZensavexAccountSettingsView(),
        () => new AboutSettingsView(),
    };

    private static readonly FuncDataTemplate<object> SearchGroupTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSearchGroupHeader());

    private static Control BuildSearchGroupHeader()
    {
        var border = new Border();
        border.Classes.Add("search-group");
        // The "divided" class is on when the bound IsFirst is false, so every group header except
        // the first gets it.
        border.BindClass("divided", new Binding("!IsFirst"), null);

        var label = new TextBlock();
        label.Classes.Add("search-group-label");
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        border.Child = label;

        return border;
    }

    private static void PostRefresh(Func<Task> refresh)
    {
        // The caller returns at once, and the refresh runs later on the UI thread.
        Dispatcher.UIThread.Post(async () => await refresh());
    }

    /// <summary>
    /// Being focusable is not enough: the control must also be effectively visible and enabled, so
    /// a hidden or disabled ancestor rules it out.
    /// </summary>
    private static bool IsFocusCandidate(Control c)
    {
        return c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled;
    }

    private static bool IsReplaceTokenButton(Button b, AccountSettingsRowViewModel row)
    {
        // Buttons are matched by command identity, not by content or name.
        return ReferenceEquals(b.Command, row.StartReplaceTokenCommand) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled;
    }

    private void RevealSetting(string name)
    {
        Control? target;
        if (name.StartsWith(AccountPrefix, StringComparison.Ordinal))
        {
            target = AccountRow(name.Substring(AccountPrefix.Length));
        }
        else
        {
            // The logical tree is searched first, and the visual tree finds controls that exist
            // only inside templates; the first control with a matching Name wins.
            target = this.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name)
                     ?? this.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);
        }

        if (target is null)
        {
            // An unknown name does nothing.
            return;
        }

        if (target is Expander expander)
        {
            expander.IsExpanded = true;
        }

        // Expanders are opened in both trees, because a templated target can sit under expanders
        // that appear in only one of them.
        foreach (var ancestor in target.GetLogicalAncestors().OfType<Expander>())
        {
            ancestor.IsExpanded = true;
        }

        foreach (var ancestor in target.GetVisualAncestors().OfType<Expander>())
        {
            ancestor.IsExpanded = true;
        }

        // Loaded priority lets the newly expanded content get laid out before scrolling and
        // focusing.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateLayout();
            target.BringIntoView();

            // Focus falls back from the target to PreferredFocus and then to the first candidate
            // descendant; if none of these is found, nothing gets focus.
            var focus = target.Focusable
                ? target
                : PreferredFocus(target) ?? target.GetVisualDescendants().OfType<Control>().FirstOrDefault(IsFocusCandidate);

            focus?.Focus();
        }, DispatcherPriority.Loaded);
    }
}

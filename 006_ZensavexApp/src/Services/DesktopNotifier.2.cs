using System;

namespace Zensavex.App.Services;

// Delivers an OS notification for Zensavex alerts. Every failure path is swallowed on purpose: a
// broken notification branch must NEVER crash the app (INVARIANTS.md §1.7.5), so a failure here
// degrades to "no notification".
//
//   macOS:   UNUserNotificationCenter via MacOSUserNotification.TryDeliver, when running from a real
//            app bundle; otherwise osascript.
//   Windows: a WinRT toast through inline PowerShell, with a `launch` protocol activation URI
//            when the notification has a target.
//   Linux:   no native notification center wired yet — intentional no-op.
public sealed class DesktopNotifier : Zensavex.Application.Services.IDesktopNotifier
{
    public void Show(string title, string body,
        Zensavex.Application.Services.NotificationTarget? target = null)
    {
        try
        {
            if (OperatingSystem.IsMacOS()) ShowMacOS(title, body, target);
            else if (OperatingSystem.IsWindows()) ShowWindows(title, body, target);
            // Linux: no-op (see above)
        }
        catch
        {
            // Never propagate — a failed notification is cosmetic, not fatal.
        }
    }

    /// <summary>
    /// The key and token pairs are both null when there is no target, and the entity pair is null
    /// unless an inbox target carries an EntityId.
    /// </summary>
    private static void ShowMacOS(string title, string body, Zensavex.Application.Services.NotificationTarget? target)
    {
        // The target's key and bare token handed to TryDeliver; the activation URI itself is
        // not formed here.
        var (placeholder, unit) = target switch
        {
            Zensavex.Application.Services.NotificationTarget.Worktree w => ("worktree", w.Path),
            Zensavex.Application.Services.NotificationTarget.Inbox i => ("inboxTab", NotificationActivation.InboxTabToken(i.Kind)),
            _ => ((string?)null, (string?)null),
        };

        var (entityKey, entityId) = target is Zensavex.Application.Services.NotificationTarget.Inbox inbox && inbox.EntityId is { } id
            ? ("inboxItemId", NotificationActivation.InboxEntityIdToken(id))
            : ((string?)null, (string?)null);

        // TryDeliver is tried only inside a real app bundle; outside one, or when it returns
        // false, osascript is used and the notification carries no activation target.
        if (Zensavex.Platform.MacOS.MacOSUserNotification.IsRunningInAppBundle()
            && Zensavex.Platform.MacOS.MacOSUserNotification.TryDeliver(
                title, body, placeholder, unit, entityKey, entityId))
            return;

        ShowMacOSViaOsascript(title, body);
    }

    private static void ShowMacOSViaOsascript(string title, string body)
    {
        // Both strings sit inside AppleScript double quotes, so backslashes are escaped before
        // quotes; the other order would double the backslashes added for quotes.
        var script = $"display notification \"{EscapeAppleScript(body)}\" " +
                     $"with title \"{EscapeAppleScript(title)}\"";

        // ArgumentList passes the script as one argument with no shell, so only AppleScript
        // quoting needs escaping.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "osascript", UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "-e", script }
        });
    }

    private static void ShowWindows(string title, string body, Zensavex.Application.Services.NotificationTarget? target)
    {
        // The activation URI set as the toast's launch attribute.
        string? launchToken = target switch
        {
            Zensavex.Application.Services.NotificationTarget.Worktree w =>
                NotificationActivation.BuildWorktreeActivationUri(w.Path),
            Zensavex.Application.Services.NotificationTarget.Inbox inb =>
                NotificationActivation.BuildInboxActivationUri(inb.Kind, inb.EntityId),
            _ => null,
        };

        var launchAttr = string.Empty;
        if (launchToken is not null)
        {
            // The URI is escaped before interpolation into the PowerShell -Command string,
            // and that escape is NOT defensive: paths and entity ids may carry a quote, and an
            // unescaped one would end the attribute value early and let the remainder run as
            // PowerShell.
            var uriEsc = EscapePowerShell(launchToken);
            // activationType protocol makes Windows open the launch URI on click instead of
            // activating the caller.
            launchAttr = "$t.DocumentElement.SetAttribute('launch','" + uriEsc + "')|Out-Null;" +
                         "$t.DocumentElement.SetAttribute('activationType','protocol')|Out-Null;";
        }

        // Every interpolated value sits in a single-quoted PowerShell literal, so each goes
        // through EscapePowerShell; ToastText02 supplies the two text elements filled here.
        var script = "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType=WindowsRuntime] | Out-Null;" +
                     "$t=[Windows.UI.Notifications.ToastNotificationManager]::GetTemplateContent([Windows.UI.Notifications.ToastTemplateType]::ToastText02);" +
                     "$x=$t.GetElementsByTagName('text');" +
                     "$x.Item(0).AppendChild($t.CreateTextNode('" + EscapePowerShell(title) + "'))|Out-Null;" +
                     "$x.Item(1).AppendChild($t.CreateTextNode('" + EscapePowerShell(body) + "'))|Out-Null;" +
                     launchAttr +
                     "$n=[Windows.UI.Notifications.ToastNotification]::new($t);" +
                     "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('Zensavex').Show($n);";

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell", UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", script }
        });
    }

    /// <summary>
    /// Order matters: backslashes first, otherwise the backslash added before each quote would
    /// itself be doubled.
    /// </summary>
    internal static string EscapeAppleScript(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    // PowerShell treats the typographic single quotes as quote characters too.
    internal static string EscapePowerShell(string value) =>
        value.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
}

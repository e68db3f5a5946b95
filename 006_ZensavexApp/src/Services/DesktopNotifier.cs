/*
 * Shows a desktop notification on macOS or Windows, does nothing on other platforms, and swallows
 * any failure. On macOS it first tries native delivery when running inside an app bundle, passing
 * kind and path values plus an optional entity token taken from the target. If that is not
 * possible it falls back to an osascript command. On Windows it builds a PowerShell script that
 * creates a toast from the ToastText02 template, optionally adds a protocol launch URI for the
 * target, and starts powershell to run it. Both escape helpers keep user text inside the quoted
 * literals of each script.
 */
using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

public sealed class DesktopNotifier : IDesktopNotifier
{
    /// <summary>
    /// Returns without waiting for delivery. Any exception from either path, including a failed
    /// process start, is swallowed by the catch below.
    /// </summary>
    public void Show(string title, string body, NotificationTarget? target = null)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                ShowMacOS(title, body, target);
            }
            else if (OperatingSystem.IsWindows())
            {
                ShowWindows(title, body, target);
            }
        }
        catch
        {
            // Notifications are best-effort; swallow delivery failures.
        }
    }

    /// <summary>
    /// Worktree targets map to ("worktree", path) and inbox targets to ("inboxTab", tab token). The
    /// entity pair is set only for an inbox target with a non-null EntityId.
    /// </summary>
    private static void ShowMacOS(string title, string body, NotificationTarget? target)
    {
        (string? TargetKind, string? TargetPath) targetInfo = target switch
        {
            NotificationTarget.Worktree wt => ("worktree", wt.Path),
            NotificationTarget.Inbox inbox => ("inboxTab", NotificationActivation.InboxTabToken(inbox.Kind)),
            _ => (null, null),
        };

        (string? EntityKey, string? entityTokenValue) = target is NotificationTarget.Inbox ibox && ibox.EntityId is { } entityId
            ? ("inboxItemId", NotificationActivation.InboxEntityIdToken(entityId))
            : ((string?)null, (string?)null);

        // Delivered through UNUserNotificationCenter when Zensavex is running as a bundle
        // (needed for Focus routing); falls back to osascript outside a bundle (dev runs).
        if (Zensavex.Platform.MacOS.MacOSUserNotification.IsRunningInAppBundle()
            && Zensavex.Platform.MacOS.MacOSUserNotification.TryDeliver(
                title, body, targetInfo.TargetKind, targetInfo.TargetPath, EntityKey, entityTokenValue))
        {
            // Native delivery succeeded, so the osascript fallback must not show a second copy.
            return;
        }

        // This fallback carries no target, so clicking the notification cannot route anywhere.
        ShowMacOSViaOsascript(title, body);
    }

    private static void ShowMacOSViaOsascript(string title, string body)
    {
        // Backslashes are doubled before quotes are escaped, because in the other order the
        // backslash added for each quote would itself be doubled. For example, a"b becomes a\"b.
        var script = $"display notification \"{EscapeAppleScript(body)}\" with title \"{EscapeAppleScript(title)}\"";
        Process.Start(new ProcessStartInfo
        {
            FileName = "osascript",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-e", script },
        });
    }

    private static void ShowWindows(string title, string body, NotificationTarget? target)
    {
        // A null activation URI leaves the toast without launch attributes.
        string? activationUri = target switch
        {
            NotificationTarget.Worktree wt => NotificationActivation.BuildWorktreeActivationUri(wt.Path),
            NotificationTarget.Inbox inbox => NotificationActivation.BuildInboxActivationUri(inbox.Kind, inbox.EntityId),
            _ => null,
        };

        var activationSnippet = string.Empty;
        if (activationUri is not null)
        {
            var escapedUri = EscapePowerShell(activationUri);
            // A 'launch' attribute with activationType 'protocol' makes Windows open the URI when
            // the toast is clicked.
            activationSnippet =
                $"$t.DocumentElement.SetAttribute('launch','{escapedUri}')|Out-Null;" +
                "$t.DocumentElement.SetAttribute('activationType','protocol')|Out-Null;";
        }

        var psScript =
            "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType=WindowsRuntime] | Out-Null;" +
            "$t=[Windows.UI.Notifications.ToastNotificationManager]::GetTemplateContent([Windows.UI.Notifications.ToastTemplateType]::ToastText02);" +
            $"$x=$t.GetElementsByTagName('text');$x.Item(0).AppendChild($t.CreateTextNode('{EscapePowerShell(title)}'))|Out-Null;" +
            $"$x.Item(1).AppendChild($t.CreateTextNode('{EscapePowerShell(body)}'))|Out-Null;" +
            activationSnippet +
            "$n=[Windows.UI.Notifications.ToastNotification]::new($t);" +
            "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('Zensavex').Show($n);";

        // ArgumentList passes the whole script as one argument, so spaces and quotes in it need no
        // command-line quoting.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", psScript },
        });
    }

    internal static string EscapeAppleScript(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Doubling a quote is how a single-quoted PowerShell string holds a literal quote. For
    /// example, it's becomes it''s.
    /// </summary>
    internal static string EscapePowerShell(string value)
    {
        // PowerShell also ends a single-quoted string at the typographic quote marks.
        return value.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Zensavex.Platform.Windows;

/// <summary>
/// The process's identity for the shell: the AppUserModelID its toasts are posted under, and the
/// <c>zensavex:</c> URL protocol that brings a clicked toast back to this executable.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class WindowsActivation
{
    /// <summary>The id toasts are shown under (the notifier is created for the same name).</summary>
    public const string AppUserModelId = "Zensavex";

    private const string ProtocolKey = @"Software\Classes\zensavex";

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void SetAppUserModelId()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch (Exception)
        {
            // The shell falls back to the executable's own identity.
        }
    }

    /// <summary>Registers this executable for <c>zensavex:</c> links, for the current user.</summary>
    public static void RegisterProtocol()
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return;
        }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ProtocolKey);
            key.SetValue(string.Empty, "URL:Zensavex");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }
        catch (Exception)
        {
            // Without the registration a clicked toast only opens nothing; the app still runs.
        }
    }
}

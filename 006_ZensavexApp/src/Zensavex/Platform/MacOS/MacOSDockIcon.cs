using System.Runtime.Versioning;

namespace Zensavex.Platform.MacOS;

/// <summary>The app's Dock tile: its image and its badge label.</summary>
[SupportedOSPlatform("macos")]
internal static class MacOSDockIcon
{
    /// <summary>Sets the Dock image from PNG bytes; false when AppKit refused them.</summary>
    public static bool TrySetFromPng(byte[] png)
    {
        try
        {
            var image = ObjC.Send(ObjC.Send(ObjC.Class("NSImage"), ObjC.Sel("alloc")), ObjC.Sel("initWithData:"), ObjC.NSData(png));
            if (image == 0)
            {
                return false;
            }
            ObjC.Send(ObjC.SharedApplication(), ObjC.Sel("setApplicationIconImage:"), image);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Sets the Dock badge text; null clears it.</summary>
    public static bool TrySetBadgeLabel(string? label)
    {
        try
        {
            var tile = ObjC.Send(ObjC.SharedApplication(), ObjC.Sel("dockTile"));
            if (tile == 0)
            {
                return false;
            }
            ObjC.Send(tile, ObjC.Sel("setBadgeLabel:"), ObjC.NSString(label));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

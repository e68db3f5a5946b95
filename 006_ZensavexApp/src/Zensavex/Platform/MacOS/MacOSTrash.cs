/*
 * Asks NSFileManager to trash one path and turns its BOOL result and out-parameters into a
 * TrashResult, with the localized error text on failure.
 */
using System.Runtime.Versioning;
using Zensavex.Application.Services;

namespace Zensavex.Platform.MacOS;

/// <summary>Moves a path to the user's Trash through NSFileManager.</summary>
[SupportedOSPlatform("macos")]
internal static class MacOSTrash
{
    public static unsafe TrashResult MoveToTrash(string path)
    {
        var url = ObjC.Send(ObjC.Class("NSURL"), ObjC.Sel("fileURLWithPath:"), ObjC.NSString(path));
        var manager = ObjC.Send(ObjC.Class("NSFileManager"), ObjC.Sel("defaultManager"));
        nint resulting = 0;
        nint error = 0;
        // The two locals are passed by address as the out-parameters, which is why the method is
        // unsafe.
        var moved = ObjC.SendBool(manager, ObjC.Sel("trashItemAtURL:resultingItemURL:error:"), url, (nint)(&resulting), (nint)(&error));
        if (!moved)
        {
            // When AppKit gives no NSError, the fixed fallback message is used.
            var message = error == 0 ? null : ObjC.ToManaged(ObjC.Send(error, ObjC.Sel("localizedDescription")));
            return new TrashResult(TrashOutcome.Failed, null, message ?? "The item could not be moved to the Trash.");
        }
        // The trashed path may be null even on success.
        var trashed = resulting == 0 ? null : ObjC.ToManaged(ObjC.Send(resulting, ObjC.Sel("path")));
        return new TrashResult(TrashOutcome.Trashed, trashed);
    }
}

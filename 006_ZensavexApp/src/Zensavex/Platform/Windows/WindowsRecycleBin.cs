/*
 * Recycles one path through SHFileOperation's delete with undo allowed, with every dialog
 * suppressed. A nonzero return or an aborted operation becomes a failed TrashResult.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zensavex.Application.Services;

namespace Zensavex.Platform.Windows;

/// <summary>Moves a path to the Recycle Bin through the shell's file operation.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsRecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    /// <summary>
    /// ALLOWUNDO is what sends a delete to the Recycle Bin. The other three flags keep the shell
    /// from showing confirmation, progress or error UI.
    /// </summary>
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    public static TrashResult MoveToTrash(string path)
    {
        // GetFullPath resolves a relative path against the current directory before the shell sees
        // it.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The list is double-null terminated.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        var code = SHFileOperation(ref op);
        // A zero return code alone does not count as success: the abort flag is checked as well.
        if (code != 0 || op.fAnyOperationsAborted != 0)
        {
            return new TrashResult(TrashOutcome.Failed, null, $"The shell refused to move it to the Recycle Bin (code {code}).");
        }
        // SHFileOperation reports no recycled location, so no path is returned.
        return new TrashResult(TrashOutcome.Trashed, null);
    }
}

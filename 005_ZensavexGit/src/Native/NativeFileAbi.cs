using System.Runtime.InteropServices;

namespace Zensavex.Git.Native;

/// <summary>
/// The layout of the raw file metadata (<c>struct stat</c>) of the running platform, which
/// decides where each field sits in what lstat and fstat write.
/// </summary>
internal enum NativeFileAbi
{
    /// <summary>A platform whose layout is not known; no raw record is decoded.</summary>
    Unknown = 0,
    Windows = 1,
    /// <summary>Linux on x86-64: the kernel's 144-byte stat with a 64-bit nlink.</summary>
    LinuxX64 = 2,
    /// <summary>Linux on 64-bit Arm (the generic layout): 128 bytes, a 32-bit nlink after mode.</summary>
    LinuxArm64 = 3,
    /// <summary>macOS with 64-bit inodes, on Intel and Apple silicon alike.</summary>
    MacOS = 4,
}

internal static class NativeFileAbiDetection
{
    public static NativeFileAbi Detect()
    {
        if (OperatingSystem.IsWindows())
        {
            return NativeFileAbi.Windows;
        }
        Architecture architecture = RuntimeInformation.ProcessArchitecture;
        if (OperatingSystem.IsMacOS() && architecture is Architecture.X64 or Architecture.Arm64)
        {
            return NativeFileAbi.MacOS;
        }
        if (OperatingSystem.IsLinux())
        {
            return architecture switch
            {
                Architecture.X64 => NativeFileAbi.LinuxX64,
                Architecture.Arm64 => NativeFileAbi.LinuxArm64,
                _ => NativeFileAbi.Unknown,
            };
        }
        return NativeFileAbi.Unknown;
    }
}

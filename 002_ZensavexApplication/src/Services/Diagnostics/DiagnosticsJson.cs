using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Files the app only reads back itself: indented for the human who walks the folder. A constant, never options threaded through, so no writer can drift from camelCase.</summary>
internal static class DiagnosticsJson
{
    /// <summary>
    /// Shared by every reader and writer here, so file names on disk and property names read back
    /// always agree.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>A new file, private to the local user on Unix. CreateNew also refuses to reuse a name.</summary>
    public static FileStreamOptions NewPrivateFile()
    {
        // FileShare.None keeps the temp file unreadable by others until it is moved.
        FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return options;
    }

    /// <summary>Written under a temp name and moved into place, so the real name never holds half-written bytes. A temp name per call, not a shared one: concurrent writers must not take each other's open stream mid-write.</summary>
    public static void WriteNew(string target, byte[] content)
    {
        var temp = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, NewPrivateFile()))
                stream.Write(content);
            // overwrite: false makes the move fail with IOException if the name already exists,
            // which WriteUnderFreeName relies on.
            File.Move(temp, target, overwrite: false);
        }
        finally { TryDelete(temp); }
    }

    /// <summary>Same atomic replacement for files whose fixed name is the handoff itself.</summary>
    public static void WriteReplacing(string target, byte[] content)
    {
        var temp = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, NewPrivateFile()))
                stream.Write(content);
            File.Move(temp, target, overwrite: true);
        }
        finally { TryDelete(temp); }
    }

    /// <summary>A directory private to the local user on Unix. A directory that already exists keeps its mode.</summary>
    public static void CreatePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(path);
        else
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Best-effort removal that reports whether the file is now gone. A locked file in a shared directory must not throw.</summary>
    public static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        // Already gone: the goal is met either way.
        catch (DirectoryNotFoundException) { return true; }
        catch { return false; }
    }

    /// <summary>Never throws: a missing folder reads as empty, because every caller's next step is "show nothing", not branching on an error.</summary>
    public static IReadOnlyList<string> JsonFilesIn(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                return [];
            return [.. Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                .Where(f => string.Equals(Path.GetExtension(f), ".json", StringComparison.OrdinalIgnoreCase))];
        }
        catch
        {
            return [];
        }
    }
}

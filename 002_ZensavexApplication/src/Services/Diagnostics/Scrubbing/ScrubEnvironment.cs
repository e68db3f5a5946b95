using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Domain;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// The seam the scrub corpus reads the running environment through (memo G-3): every attribute
/// an evidence byte can name — the OS user, the machine names, the pipe, the Claude config
/// path, the app base directory, the home and data directories — is an OBSERVED PROPERTY, and
/// the corpus is BUILT from one (<see cref="ScrubContext.FromEnvironment(ScrubEnvironment)"/>)
/// rather than built from whatever this process happens to report.
/// </summary>
/// <remarks>
/// A property read off the INVOKING machine is not a claim about the capture host, so fixtures
/// build the corpus from a constructed environment rather than from the running process.
///
/// <c>ComputerName</c> and <c>LocalHostName</c> are separate seats, read on macOS only;
/// <c>UserDomainName</c> is read on Windows only.
/// </remarks>
public sealed record ScrubEnvironment
{
    public string? UserName { get; init; }
    public string? HomeDirectory { get; init; }
    public string? DataRoot { get; init; }
    public string? TempPath { get; init; }
    public string? MachineName { get; init; }
    public string? ComputerName { get; init; }
    public string? LocalHostName { get; init; }
    public string? UserDomainName { get; init; }
    public string? PipeName { get; init; }
    public string? ClaudeConfigDir { get; init; }
    public string? AppBaseDirectory { get; init; }
    /// <summary>
    /// Additional per-installation paths the environment names (HOME, TMPDIR and the OneDrive
    /// folders) that a capture host can stamp into evidence.
    /// </summary>
    public IReadOnlyList<string> ExtraPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What the running environment reports — the default seat. Never throws: every attribute
    /// read is narrowed, and a value that is not there stays <c>null</c>.
    /// </summary>
    public static ScrubEnvironment Current(string? dataRoot = null)
    {
        var extra = new List<string>();
        foreach (var (name, value) in new (string, Func<string?>)[]
        {
            ("HOME", () => Environment.GetEnvironmentVariable("HOME")),
            ("TMPDIR", () => Environment.GetEnvironmentVariable("TMPDIR")),
            ("OneDrive", () => Environment.GetEnvironmentVariable("OneDrive")),
            ("OneDriveCommercial", () => Environment.GetEnvironmentVariable("OneDriveCommercial")),
            ("OneDriveConsumer", () => Environment.GetEnvironmentVariable("OneDriveConsumer")),
        })
        {
            var raw = Read(value);
            // Only non-blank values are kept; Read has already turned failures into null.
            if (!string.IsNullOrWhiteSpace(raw)) extra.Add(raw!);
        }

        return new ScrubEnvironment
        {
            UserName = Read(() => Environment.UserName),
            HomeDirectory = Read(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            DataRoot = dataRoot ?? Read(PlatformPaths.GetDefaultDataRoot),
            TempPath = Read(Path.GetTempPath),
            MachineName = Read(() => Environment.MachineName),
            ComputerName = OperatingSystem.IsMacOS() ? Read(MacHostNames.ComputerName) : null,
            LocalHostName = OperatingSystem.IsMacOS() ? Read(MacHostNames.LocalHostName) : null,
            UserDomainName = OperatingSystem.IsWindows() ? Read(() => Environment.UserDomainName) : null,
            PipeName = Read(() => IpcEndpoint.ResolvePipeName(null)),
            ClaudeConfigDir = Read(() => Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")),
            AppBaseDirectory = Read(() => AppContext.BaseDirectory),
            ExtraPaths = extra,
        };
    }

    // A scrub-corpus seat, not a fallback: the scrubber must go on attempting to build the
    // corpus from whatever WAS observed.
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Scrub-corpus seat: an unreadable attribute stays null; the pipeline is never taken down from here.")]
    private static string? Read(Func<string?> read)
    {
        try
        {
            var value = read();
            // Whitespace-only values become null, so no blank string ever reaches the corpus as a
            // literal.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}

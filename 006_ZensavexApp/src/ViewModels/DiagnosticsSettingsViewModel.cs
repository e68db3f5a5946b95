/*
 * Drives the About and Privacy settings: version and architecture text, opening the logs folder,
 * forwarding Report a problem, and autosaving the crash-report toggle. LoadAsync reads the stored
 * toggle and update channel, records the toggle as _baseline and only then sets _loaded, so the
 * values assigned during loading do not trigger a save. Later user changes go to
 * Commits.CommitAsync with one callback that advances the baseline and one that restores it.
 * Restore raises _suppressAutosave so that reassigning the property does not start another commit.
 * Autosave stays inactive until Commits is assigned.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// About (version, build facts, Open logs, Report a problem) and
/// Privacy (Allow crash reports).
/// </summary>
public partial class DiagnosticsSettingsViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _loaded;
    private bool _suppressAutosave;

    public DiagnosticsSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Changing ReleaseChannel refreshes both VersionLine and BuildLine.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionLine), nameof(BuildLine))]
    private string releaseChannel = "stable";

    public string VersionLine => $"{VersionTitle} · {ArchitectureText} · {ReleaseChannel}";
    public string VersionTitle => "Zensavex " + Zensavex.App.BuildInfo.Version;
    public string BuildLine => $"{ArchitectureText} · {ReleaseChannel} channel";

    public string LogsHelp => $"Zensavex’s own log files from the last {7} days.";

    // Zensavex's own framing of the .NET runtime's architecture names
    // — the runtime labels are tooling-ese.
    private static string ArchitectureText => ArchitectureLabel(
        OperatingSystem.IsMacOS(),
        RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// On macOS X64 maps to "Intel" and Arm64 to "Apple silicon". Elsewhere they become "x64" and
    /// "Arm64", and any other architecture falls back to its enum name.
    /// </summary>
    internal static string ArchitectureLabel(bool isMac, Architecture architecture) => architecture switch
    {
        Architecture.X64 when isMac => "Intel",
        Architecture.X64 => "x64",
        Architecture.Arm64 when isMac => "Apple silicon",
        Architecture.Arm64 => "Arm64",
        _ => architecture.ToString(),
    };

    // ---------------- "Allow crash reports" ----------------

    public SettingsSaveState OfferState { get; } = new();

    [ObservableProperty]
    private bool offerCrashReports = true;

    /// <summary>
    /// Fixed at false because this page has no pending text edits to report.
    /// </summary>
    public bool HasPendingTextChanges => false;

    /// <summary>
    /// Holds the last value known to be stored, which is used to roll the toggle back.
    /// </summary>
    private bool _baseline = true;

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Clearing _loaded first means the assignments below do not autosave, even when reloading.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // If nothing is stored yet, the toggle defaults to true.
        var value = await settings.GetBoolAsync("diagnostics.offerCrashReports", true);
        OfferCrashReports = value;

        var storedChannel = await settings.GetAsync("update.channel");
        // The stored channel is passed through NormalizeChannel before it is displayed.
        ReleaseChannel = Zensavex.App.Services.UpdateUrlProvider.NormalizeChannel(storedChannel);

        _baseline = OfferCrashReports;
        _loaded = true;
    });

    partial void OnOfferCrashReportsChanged(bool value)
    {
        // Skips saving before loading finishes, during Restore, or when no coordinator is
        // attached.
        if (!_loaded || _suppressAutosave || Commits == null) return;
        Commits.CommitAsync(
            OfferState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetBoolAsync("diagnostics.offerCrashReports", value);
            },
            SettingsRefresh.None,
            () =>
            {
                // Records the value as the new baseline and reapplies it without triggering
                // autosave.
                _baseline = value;
                Restore(value);
            },
            () => Restore(_baseline));
    }

    /// <summary>
    /// The finally block clears the suppression flag even if a change handler throws, so later
    /// edits still autosave.
    /// </summary>
    private void Restore(bool value)
    {
        _suppressAutosave = true;
        try { OfferCrashReports = value; }
        finally { _suppressAutosave = false; }
    }

    // ---------------- About ----------------

    [RelayCommand]
    private Task OpenLogsFolderAsync() => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var reports = scope.ServiceProvider.GetRequiredService<IProblemReportService>();
        var opener = scope.ServiceProvider.GetRequiredService<IFilesystemOpener>();
        // The folder is resolved through the problem-report service, so the logs that are opened
        // are the ones it uses.
        await opener.OpenFolderAsync(reports.LogsDirectory);
    });

    /// <summary>
    /// Opens the problem-report sheet.
    /// </summary>
    public Func<Task>? RequestReportProblemAsync { get; set; }

    [RelayCommand]
    private async Task ReportProblemAsync()
    {
        // Does nothing when no handler has been assigned.
        if (RequestReportProblemAsync is not null)
            await RequestReportProblemAsync();
    }
}

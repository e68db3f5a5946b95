/*
 * Backs the diagnostics settings page: whether crash reports are offered, plus a version line that
 * includes the release channel. LoadAsync reads both values from ISettingsService and only then
 * sets _loaded, so the assignments made while loading do not trigger a save. After loading, each
 * change to OfferCrashReports is saved through Commits. The last saved value is kept in _baseline,
 * and a failed commit rolls the property back to it. Restore writes the property with autosave
 * suppressed, so these rollbacks and confirmations do not start another save.
 */
using System.Diagnostics.CodeAnalysis;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;

namespace Zensavex.App.ViewModels;

public partial class DiagnosticsSettingsViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Stays false until LoadAsync finishes, which keeps loaded values from being written back as
    /// user edits.
    /// </summary>
    private bool _loaded;
    private bool _suppressAutosave;

    public DiagnosticsSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public SettingsCommitCoordinator? Commits { get; set; }

    public Func<Task>? RequestReportProblemAsync { get; set; }

    public SettingsSaveState OfferState { get; } = new();

    [ObservableProperty]
    private bool offerCrashReports = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VersionLine))]
    private string releaseChannel = "stable";

    /// <summary>
    /// For example, on a Mac with an Arm64 process this reads "Zensavex &lt;version&gt; · Apple
    /// silicon · stable".
    /// </summary>
    public string VersionLine =>
        $"Zensavex {BuildInfo.Version} · {ArchitectureLabel(OperatingSystem.IsMacOS(), RuntimeInformation.ProcessArchitecture)} · {ReleaseChannel}";

    /// <summary>
    /// The Mac flag only changes the label for Arm64 and X64. Any other architecture falls through
    /// to its enum name on every OS; for example, (false, X86) gives "X86".
    /// </summary>
    internal static string ArchitectureLabel(bool isMac, Architecture architecture) =>
        (isMac, architecture) switch
        {
            (true, Architecture.Arm64) => "Apple silicon",
            (true, Architecture.X64) => "Intel",
            (_, Architecture.Arm64) => "Arm64",
            (_, Architecture.X64) => "x64",
            _ => architecture.ToString()
        };

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Reset before reading, so reloading a page that is already loaded also suppresses
        // autosave.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // Stored keys only — no secrets. Default is opt-in (on).
        OfferCrashReports = await settings.GetBoolAsync("diagnostics.offerCrashReports", true);
        // The stored channel is normalized before display, so a missing or unexpected stored value
        // still yields a displayable channel.
        ReleaseChannel = UpdateUrlProvider.NormalizeChannel(
            await settings.GetAsync("update.channel"));
        // The loaded value becomes the point to roll back to if the first save fails.
        _baseline = OfferCrashReports;
        _loaded = true;
    });

    [RelayCommand]
    private Task OpenLogsFolderAsync() => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var report = scope.ServiceProvider.GetRequiredService<IProblemReportService>();
        // Opening is never a send — no upload involved.
        await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFolderAsync(report.LogsDirectory);
    });

    [RelayCommand]
    private async Task ReportProblemAsync()
    {
        if (RequestReportProblemAsync is not null)
        {
            await RequestReportProblemAsync();
        }
    }

    private void Restore(bool value)
    {
        _suppressAutosave = true;
        try { OfferCrashReports = value; }
        finally { _suppressAutosave = false; }
    }

    partial void OnOfferCrashReportsChanged(bool value)
    {
        // When any of these conditions holds, the change stays on screen and nothing is saved.
        if (!_loaded || _suppressAutosave || Commits is null)
        {
            return;
        }

        // The commit task is discarded, so the setter returns at once. On failure, the revert
        // callback restores _baseline without triggering another save.
        _ = Commits.CommitAsync(OfferState, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .SetBoolAsync("diagnostics.offerCrashReports", value);
        }, applyOnSuccess: () =>
        {
            // On success, the saved value becomes the new baseline, and Restore reassigns it
            // without autosave.
            _baseline = value;
            Restore(value);
        }, revert: () => Restore(_baseline));
    }

    /// <summary>
    /// Starts at true to match the default used when the setting is missing.
    /// </summary>
    private bool _baseline = true;

    /// <summary>
    /// Always false, because the only editable value here is a toggle that saves immediately.
    /// </summary>
    public bool HasPendingTextChanges => false;
}

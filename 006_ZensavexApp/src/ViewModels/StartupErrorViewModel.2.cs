using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View-model for the friendly "couldn't start" screen shown when the app
/// fails at launch. Shows a plain-language headline, the underlying detail
/// (for support), and a set of escape hatches — report, open logs, open
/// data folder, quit.
/// </summary>
public sealed partial class StartupErrorViewModel : ObservableObject
{
    public string Hint { get; }

    public string Detail { get; }

    /// <summary>
    /// Rendered under the detail box as "Local DB: {0}".
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// AsyncRelayCommand refuses a second run while the first task is still pending, so repeated
    /// clicks on a slow report or folder action do not stack up.
    /// </summary>
    public IAsyncRelayCommand ReportProblemCommand { get; }
    public IAsyncRelayCommand OpenLogsFolderCommand { get; }
    public IAsyncRelayCommand OpenDataFolderCommand { get; }
    public IRelayCommand QuitCommand { get; }

    /// <param name="detail">
    /// Underlying failure detail, shown in a read-only box so people who
    /// write bug reports can still grab it.
    /// </param>
    /// <param name="databasePath">
    /// Path to the local database, surfaced under the details.
    /// </param>
    /// <param name="hint">
    /// Plain-language headline. Null leaves it empty.
    /// </param>
    /// <param name="onReportProblem">Invoked when the user hits "Report a problem".</param>
    /// <param name="onOpenLogsFolder">Invoked when the user hits "Open logs folder".</param>
    /// <param name="onOpenDataFolder">Invoked when the user hits "Open data folder".</param>
    /// <param name="onQuit">Invoked when the user hits "Quit".</param>
    public StartupErrorViewModel(
        string detail,
        string databasePath,
        string? hint,
        Func<Task> onReportProblem,
        Func<Task> onOpenLogsFolder,
        Func<Task> onOpenDataFolder,
        Action onQuit)
    {
        // Null becomes empty so the headline binding and its translate converter always receive a
        // string.
        Hint = hint ?? string.Empty;
        Detail = detail;
        DatabasePath = databasePath;
        ReportProblemCommand = new AsyncRelayCommand(onReportProblem);
        OpenLogsFolderCommand = new AsyncRelayCommand(onOpenLogsFolder);
        OpenDataFolderCommand = new AsyncRelayCommand(onOpenDataFolder);
        QuitCommand = new RelayCommand(onQuit);
    }
}

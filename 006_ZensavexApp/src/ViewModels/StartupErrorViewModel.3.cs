using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

public partial class StartupErrorViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IFilesystemOpener opener;
    /// <summary>
    /// When null, scrubbing falls back to a context built from the environment and the failure's
    /// data directory.
    /// </summary>
    private readonly Func<ScrubContext>? scrubContext;
    /// <summary>
    /// A factory rather than a service, so the report service is only created when a report is
    /// first asked for.
    /// </summary>
    private readonly Func<IProblemReportService>? reporting;
    private readonly SessionLedger? sessions;

    public StartupErrorViewModel(
        StartupFailure failure,
        IFilesystemOpener opener,
        Func<ScrubContext>? scrubContext = null,
        Func<IProblemReportService>? reporting = null,
        SessionLedger? sessions = null)
    {
        this.opener = opener;
        this.scrubContext = scrubContext;
        this.reporting = reporting;
        this.sessions = sessions;
        Failure = failure;
        ReportDraft = new ReportDraft();
    }

    public StartupFailure Failure { get; }

    /// <inheritdoc cref="IClosableViewModel.RequestClose"/>
    public Action? RequestClose { get; set; }

    public string Title => Failure.Title;

    public string Summary => Failure.Summary;

    public string? Hint => Failure.Hint;

    public bool HasHint => !string.IsNullOrWhiteSpace(Failure.Hint);

    public string DatabasePath => Failure.DatabasePath;

    public string Detail => Failure.Detail;

    /// <summary>Owns the user's full concern text; lives on the view model so a report attempt that
    /// fails or is cancelled leaves the draft intact to retry with.</summary>
    public ReportDraft ReportDraft { get; }

    /// <summary>Test seam; production uses the real themed <see cref="DialogService"/>.</summary>
    internal Func<IDialogService> DialogFactory { get; set; } = static () => new DialogService();

    /// <summary>The copy-to-clipboard text, built once so it can't drift between reads; scrubbed
    /// against the environment because Copy leaves Zensavex into arbitrary surfaces.</summary>
    public string ClipboardText => clipboardText ??= BuildClipboardText();

    private string? clipboardText;

    [RelayCommand]
    private Task OpenLogsFolderAsync()
        => RunGuardedAsync(() => opener.OpenFolderAsync(Failure.LogsDirectory));

    /// <summary>Opens the data folder itself — the single target that still opens when the database (and so
    /// the logs) can't be created.</summary>
    [RelayCommand]
    private Task OpenDataFolderAsync()
        => RunGuardedAsync(() => opener.OpenFolderAsync(Failure.DataDirectory));

    [RelayCommand]
    private void Quit() => RequestClose?.Invoke();

    [RelayCommand]
    private async Task ReportProblemAsync()
    {
        // Clears a previous attempt's error so a retry starts clean.
        ErrorMessage = null;

        // Staged, not acknowledged: a failed bundle, an unavailable service or a cancelled export must
        // leave the reminder showing on the next launch.
        var abandoned = sessions?.StartupSnapshot is { HasAbandoned: true } snapshot ? snapshot : null;

        IDialogService dialogs;
        ReportProblemDialogViewModel dialog;
        try
        {
            // The created service is cached, so later attempts reuse it; a missing factory
            // surfaces as the "not available" error below.
            reportService ??= (reporting
                ?? throw new InvalidOperationException(
                    "Problem reports aren't available in this window.")).Invoke();
            dialogs = DialogFactory();
            dialog = new ReportProblemDialogViewModel(
                reportService,
                new AvaloniaFilePicker(),
                opener,
                dialogs,
                new ReportRequest(ReportTrigger.StartupFailure, abandoned, Failure.ToPlainText()),
                ReportDraft,
                scrubContext ?? (() => ScrubContext.FromEnvironment(Failure.DataDirectory)));
        }
        catch (Exception ex)
        {
            // Exception text is redacted before display because it may carry repository URLs with
            // credentials.
            ErrorMessage = $"Couldn't prepare a problem report: {GitUrlSecurity.RedactText(ex.Message)}";
            return;
        }

        try
        {
            // No await between the check above and staging the snapshot here, so "staged iff it is
            // shown" holds on the single UI thread.
            if (abandoned is not null) sessions!.MarkOffered(abandoned);
            // Exceptions from the dialog are shown as an error; the draft stays on the view model
            // for another try.
            await dialogs.ShowDialogAsync(dialog);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Couldn't open the problem report: {GitUrlSecurity.RedactText(ex.Message)}";
        }
    }

    /// <summary>Scrub failure is not swallowed back into the raw detail: the inventory's "nothing is
    /// hidden" promise has to hold on this path even when the scrubber itself is the thing that broke.
    /// The fallback carries only the failure's title, summary and hint.</summary>
    private string BuildClipboardText()
    {
        try
        {
            // An injected context wins; otherwise the environment is scrubbed relative to the data
            // directory.
            var context = scrubContext?.Invoke() ?? ScrubContext.FromEnvironment(Failure.DataDirectory);
            return new ReportScrubber(context, null, ScrubProfile.Reader).ScrubText(Failure.ToPlainText(), Environment.NewLine);
        }
        catch
        {
            // A missing hint becomes an empty last line, keeping a fixed three-line shape.
            return string.Join(Environment.NewLine, [Failure.Title, Failure.Summary, Failure.Hint ?? string.Empty]);
        }
    }

    private IProblemReportService? reportService;
}

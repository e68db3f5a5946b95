using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the window shown in place of Zensavex's main window when startup fails.
/// </summary>
public partial class StartupErrorViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IFilesystemOpener opener;
    private readonly Func<ScrubContext>? scrubContext;
    private readonly Func<IProblemReportService>? reporting;
    private readonly SessionLedger? sessions;
    private string? _clipboardText;
    private IProblemReportService? _reportService;

    /// <summary>Creates the dialog service to open the report with: the real one in production, a stub under test.</summary>
    internal Func<IDialogService> DialogFactory { get; set; } = static () => new DialogService();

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

    /// <summary>Set by the window that hosts this view model, so the Quit command can close it.</summary>
    public Action? RequestClose { get; set; }

    public string Title => Failure.Title;
    public string Summary => Failure.Summary;
    public string Hint => Failure.Hint;
    public bool HasHint => !string.IsNullOrWhiteSpace(Failure.Hint);
    public string DatabasePath => Failure.DatabasePath;
    public string Detail => Failure.Detail;

    /// <summary>What the report dialog carries forward between opens.</summary>
    public ReportDraft ReportDraft { get; }

    /// <summary>
    /// The failure as plain text for the user to copy when reporting it. Scrubbed, since
    /// error messages and paths can carry a user name. Falls back to the title, summary
    /// and hint alone rather than the raw text if scrubbing itself throws.
    /// </summary>
    public string ClipboardText => _clipboardText ??= BuildClipboardText();

    [RelayCommand]
    private Task OpenLogsFolderAsync()
    {
        // Guarded so that a folder that can't be opened is reported in the window instead of
        // escaping from the command.
        return RunGuardedAsync(() => opener.OpenFolderAsync(Failure.LogsDirectory));
    }

    [RelayCommand]
    private Task OpenDataFolderAsync()
    {
        return RunGuardedAsync(() => opener.OpenFolderAsync(Failure.DataDirectory));
    }

    /// <summary>
    /// Opens the problem report dialog for the startup failure. Failing to prepare or
    /// to open the dialog is shown as an error message.
    /// </summary>
    [RelayCommand]
    private async Task ReportProblemAsync()
    {
        ErrorMessage = null;
        // The abandoned session to report alongside, if there is one, read before the dialog opens.
        var abandoned = sessions?.StartupSnapshot is { HasAbandoned: true } offered ? offered : null;
        IDialogService dialog;
        ReportProblemDialogViewModel vm;
        try
        {
            // The report service is created on first use and kept, so later opens reuse it.
            // Without a factory this throws and is shown through the error message below, not
            // raised to the caller.
            _reportService ??= (reporting
                ?? throw new InvalidOperationException("Problem reports aren't available in this window.")).Invoke();
            dialog = DialogFactory();
            vm = new ReportProblemDialogViewModel(
                _reportService,
                new AvaloniaFilePicker(),
                opener,
                dialog,
                new ReportRequest(ReportTrigger.StartupError, abandoned, Failure.ToPlainText()),
                ReportDraft,
                // The context passed in when there is one, otherwise one built from this window's data directory.
                scrubContext ?? (() => ScrubContext.FromEnvironment(Failure.DataDirectory)));
        }
        catch (Exception ex)
        {
            // Exception text can carry repository addresses with credentials, so it is redacted
            // before it reaches the window.
            ErrorMessage = "Couldn't prepare a problem report: " + GitUrlSecurity.RedactText(ex.Message);
            return;
        }
        try
        {
            // Marked before the dialog opens, so an abandoned session is offered at most once.
            if (abandoned is not null)
            {
                // Non-null here only when sessions produced the snapshot, so the null-forgiving
                // operator holds.
                sessions!.MarkOffered(abandoned);
            }
            await dialog.ShowDialogAsync(vm);
        }
        catch (Exception ex)
        {
            // A failure after marking leaves the session marked, so it is not offered again even
            // though the dialog never showed.
            ErrorMessage = "Couldn't open the problem report: " + GitUrlSecurity.RedactText(ex.Message);
        }
    }

    private string BuildClipboardText()
    {
        try
        {
            // Built at most once and cached by ClipboardText, so later changes to the scrub
            // context don't alter the copied text.
            return new ReportScrubber(scrubContext?.Invoke() ?? ScrubContext.FromEnvironment(Failure.DataDirectory)).ScrubText(Failure.ToPlainText(), Environment.NewLine);
        }
        catch
        {
            // The detail and database path are left out here because they are the parts most
            // likely to hold unscrubbed paths. A null hint becomes an empty last line.
            string[] parts = [Failure.Title, Failure.Summary, Failure.Hint ?? string.Empty];
            return string.Join(Environment.NewLine, parts);
        }
    }

    [RelayCommand]
    private void Quit()
    {
        // Does nothing until the hosting window sets RequestClose.
        RequestClose?.Invoke();
    }
}

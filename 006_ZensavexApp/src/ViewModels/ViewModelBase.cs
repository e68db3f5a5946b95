using System.Diagnostics.CodeAnalysis;
using Zensavex.App.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Shared surface for every view-model: busy/error state plus a guarded-operation helper so commands
/// catch a credential-store failure or any other error and render a friendly, secret-scrubbed message
/// rather than throwing on the UI thread.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>Runs <paramref name="operation"/> with busy/error bookkeeping and friendly error reporting.</summary>
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A view-model command is the UI error boundary; any failure must be rendered as a friendly message instead of crashing.")]
    protected async Task RunGuardedAsync(Func<Task> operation)
    {
        IsBusy = true;
        // The message is cleared up front so an error from an earlier run does not linger after a
        // later success.
        ErrorMessage = null;

        try
        {
            await operation();
        }
        catch (Domain.Exceptions.CredentialStoreException credentialError)
        {
            // A credential-store failure is matched before the general catch and gets its own
            // wording from CredentialErrorText.
            ErrorMessage = CredentialErrorText.Describe(credentialError);
        }
        catch (Exception failure)
        {
            // Only the message text is kept, after GitUrlSecurity.RedactText, so secrets in a
            // failure's message do not reach the view; the stack trace is dropped.
            ErrorMessage = GitUrlSecurity.RedactText(failure.Message);
        }
        finally
        {
            // Busy is reset on every path, including failures, so the screen never stays locked.
            IsBusy = false;
        }
    }
}

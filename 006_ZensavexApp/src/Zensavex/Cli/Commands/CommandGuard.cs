using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Runs a command's body and turns what it throws into one <c>zensavex: …</c> line on stderr and an
/// exit code: nothing matched (<see cref="EntityResolutionException"/>) is 1, an error the app
/// answered over IPC follows <see cref="CliOutput.MapIpcError"/>, anything else is
/// <c>failureCode</c>. Cancellation is not caught, so Ctrl+C still ends with 130.
/// </summary>
internal static class CommandGuard
{
    public static async Task<int> Guarded(Func<Task<int>> body, int failureCode, TextWriter? error = null)
    {
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (EntityResolutionException ex)
        {
            CliOutput.Error(ex.Message, error);
            return 1;
        }
        catch (IpcRemoteException ex)
        {
            return CliOutput.MapIpcError(ex.Error, error);
        }
        catch (Exception ex)
        {
            // Messages of git and provider failures can carry a remote URL with credentials.
            CliOutput.Error(GitUrlSecurity.RedactText(ex.Message), error);
            return failureCode;
        }
    }
}

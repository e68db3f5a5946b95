using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Services;

/// <summary>Raised on the GUI side when the daemon replies with kind=error.</summary>
public sealed class IpcRemoteException : Exception
{
    public IpcError Error { get; }

    /// <summary>
    /// Message embeds the daemon's code and text so logs show the remote failure without unpacking
    /// Error.
    /// </summary>
    public IpcRemoteException(IpcError error) : base(
        $"zensavex daemon returned error '{error.Code}': {error.Message}")
    {
        Error = error;
    }
}

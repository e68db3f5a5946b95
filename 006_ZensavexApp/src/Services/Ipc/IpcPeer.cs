using System.IO.Pipes;

namespace Zensavex.App.Services.Ipc;

internal static class IpcPeer
{
    /// <summary>
    /// Returns true when the connected pipe peer passes any available code-identity
    /// check. Currently active only on macOS, where the peer's code signature is verified.
    /// Returns true (no-op) on all other platforms.
    /// </summary>
    internal static bool IsTrusted(NamedPipeServerStream pipe)
    {
        // Every non-macOS peer is accepted without any identity check.
        if (!OperatingSystem.IsMacOS())
            return true;

        // On macOS, trust rests entirely on the platform code-signature verifier's result.
        return Zensavex.Platform.MacOS.MacPeerCodeVerifier.IsTrustedPeer(pipe);
    }
}

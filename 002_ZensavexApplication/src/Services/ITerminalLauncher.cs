/*
 * Opens a terminal rooted at the given working directory.
 */
namespace Zensavex.Application.Services;

public interface ITerminalLauncher
{
    Task LaunchAsync(string workingDirectory, CancellationToken cancellationToken = default);
}

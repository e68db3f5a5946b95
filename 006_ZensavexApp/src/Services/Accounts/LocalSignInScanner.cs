using Microsoft.Extensions.Logging;
using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Services.Accounts;

namespace Zensavex.App.Services.Accounts;

/// <summary>
/// The machine's <see cref="ISignInScanner"/>, over the login shell's environment. Program
/// registers it; nothing calls it yet, so it holds only what it is built with.
/// </summary>
public sealed class LocalSignInScanner(LoginShellEnvironment loginShell, ILogger<LocalSignInScanner> logger) : ISignInScanner
{
    private readonly LoginShellEnvironment _loginShell = loginShell;
    private readonly ILogger<LocalSignInScanner> _logger = logger;
}

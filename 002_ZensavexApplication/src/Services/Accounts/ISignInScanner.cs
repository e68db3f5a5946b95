namespace Zensavex.Application.Services.Accounts;

/// <summary>
/// Looks for the sign-ins already present on this machine (the program registers the local
/// implementation). Nothing resolves it yet, so it declares no members.
/// </summary>
public interface ISignInScanner
{
}

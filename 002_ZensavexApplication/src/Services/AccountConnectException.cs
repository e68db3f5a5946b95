using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// One failed step of a connect: testing the credentials, reading the user or saving the
/// account. Carries the provider so the message names it, and so the view model can tell
/// a wrong token from an unreachable host without re-deriving either.
/// </summary>
public sealed class AccountConnectException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed from failure and provider alone, so the host shows up only through
    /// Host, never in the text.
    /// </summary>
    public AccountConnectException(AccountConnectFailure failure, ProviderKind provider,
        string host, Exception innerException)
        : base(MessageFor(failure, provider), innerException)
    {
        // Failure decides the wording: Refused gets the refused-token text, and every other
        // value gets the couldn't-reach text.
        Failure = failure;
        Provider = provider;
        Host = host;
    }

    public AccountConnectFailure Failure { get; }

    public ProviderKind Provider { get; }

    public string Host { get; }

    /// <summary>
    /// What the user sees -- plain, in the product's own voice. No status code,
    /// no class name, no backend word.
    /// </summary>
    private static string MessageFor(AccountConnectFailure failure, ProviderKind provider) =>
        failure == AccountConnectFailure.Refused
            ? provider == ProviderKind.Jira
                // Jira has no token on its own -- the email and the token come together.
                ? "Jira refused this email and token. Check both, or create a new token."
                : $"{IntegrationAccountNames.Of(provider)} refused this token. Check it, or create a new one."
            : $"Zensavex couldn't reach {IntegrationAccountNames.Of(provider)}. "
              + "Check the address and your connection, then try again.";
}

/// <summary>
/// The credentials were good, but they are for another account than the one this row
/// stands for. Raised before anything is written, so the stored row never reads one
/// account's name with another account's token.
/// </summary>
public sealed class AccountMismatchException : InvalidOperationException
{
    /// <summary>
    /// Both names are kept on the exception for the caller; the message names neither, only the
    /// provider.
    /// </summary>
    public AccountMismatchException(ProviderKind provider, string accountName, string tokenUserName)
        : base($"This token belongs to another {IntegrationAccountNames.Of(provider)} user. "
               + "Use a token of this account, or add that user as an account of its own.")
    {
        Provider = provider;
        AccountName = accountName;
        TokenUserName = tokenUserName;
    }

    public ProviderKind Provider { get; }

    public string AccountName { get; }

    public string TokenUserName { get; }
}

internal static class IntegrationAccountNames
{
    /// <summary>
    /// Every provider except Azure DevOps shows its enum name as is, so a new provider whose name
    /// reads badly to a user needs its own case here.
    /// </summary>
    public static string Of(ProviderKind provider) =>
        provider == ProviderKind.AzureDevOps ? "Azure DevOps" : provider.ToString();
}
